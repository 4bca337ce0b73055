/*
 * Multiple-choice challenge control. Checking a radio button stores that button's Tag as the
 * inherited Guess, then enables the check button and focuses it so the answer can be submitted.
 */
using Taldeno.Models;
using Windows.Globalization;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

// The User Control item template is documented at http://go.microsoft.com/fwlink/?LinkId=234236

namespace Taldeno.Controls
{
    public sealed partial class FormChallenge : SessionChallenge
    {
        public FormChallenge()
        {
            this.InitializeComponent();
        }

        private void formChallenge_Checked(object sender, RoutedEventArgs e)
        {
            // The Tag is stored as is, without conversion, so Guess holds whatever object the
            // markup assigned.
            this.Guess = ((RadioButton)sender).Tag;
            this.CheckButton.IsEnabled = true;
            this.CheckButton.Focus(Windows.UI.Xaml.FocusState.Programmatic);
        }
    }
}
