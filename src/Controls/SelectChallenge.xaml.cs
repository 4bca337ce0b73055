/*
 * Handles taps on the option cells of a select challenge. It tracks the chosen cell by index,
 * clears the previous cell's highlight, stores the tapped option's phrase as the guess, and
 * enables and focuses the check button.
 */
using System;
using Windows.UI.Xaml.Input;
using Taldeno.Models;
using Taldeno.Util;

namespace Taldeno.Controls
{
    public sealed partial class SelectChallenge : SessionChallenge
    {
        private int _selectCellIndex = -1;

        public SelectChallenge()
        {
            InitializeComponent();
        }

        private void card_Tapped(object sender, TappedRoutedEventArgs e)
        {
            SelectChallengeCell card = (SelectChallengeCell)sender;

            if (!card.IsEnabled)
                return;

            string strIndex = ((string)card.Tag);
            // The index is the last character of the cell's Tag, so "selectCell2" gives 2. Only
            // single-digit indexes are read correctly.
            int index = (int)Char.GetNumericValue(strIndex[strIndex.Length - 1]);

            // Tapping the cell that is already selected changes nothing.
            if (_selectCellIndex == index)
                return;

            int oldSelectCellIndex = _selectCellIndex;
            _selectCellIndex = index;
            card.IsSelected = true;

            // -1 means no earlier selection, so there is no cell to clear on the first tap.
            if (oldSelectCellIndex != -1)
                ((SelectChallengeCell)Utils.FindTag(this, "selectCell" + oldSelectCellIndex)).IsSelected = false;

            Guess = card.SelectOption.Phrase;

            CheckButton.IsEnabled = true;
            CheckButton.Focus(Windows.UI.Xaml.FocusState.Programmatic);
        }
    }
}
