/*
 * Multi-select challenge control. Each check box's Tag is converted to an int and added to or
 * removed from a HashSet held in the inherited Guess. The check button stays enabled only while
 * that set has at least one entry.
 */
using Taldeno.Models;
using System;
using System.Collections.Generic;
using Windows.Globalization;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

// The User Control item template is documented at http://go.microsoft.com/fwlink/?LinkId=234236

namespace Taldeno.Controls
{
    public sealed partial class JudgeChallenge : SessionChallenge
    {
        public JudgeChallenge()
        {
            this.InitializeComponent();
        }

        private void judgeChallenge_Checked(object sender, RoutedEventArgs e)
        {
            // Guess starts out null, so whichever handler runs first creates the set, and both
            // handlers then share it. A repeated tag is kept only once.
            this.Guess = this.Guess ?? new HashSet<int>();
            HashSet<int> guess = (HashSet<int>)this.Guess;
            guess.Add(Convert.ToInt32(((CheckBox)sender).Tag));
            this.CheckButton.IsEnabled = guess.Count > 0;
        }

        private void judgeChallenge_Unchecked(object sender, RoutedEventArgs e)
        {
            this.Guess = this.Guess ?? new HashSet<int>();
            HashSet<int> guess = (HashSet<int>)this.Guess;
            // Removing a tag that is not in the set does nothing, so the count and the button
            // state stay consistent.
            guess.Remove(Convert.ToInt32(((CheckBox)sender).Tag));
            this.CheckButton.IsEnabled = guess.Count > 0;
        }
    }
}
