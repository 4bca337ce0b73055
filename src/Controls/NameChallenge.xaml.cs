/*
 * Naming challenge control that pairs an image with a typed word and an optional article choice.
 * Guess is a dictionary with "article" and "word" entries, filled from the radio buttons and the
 * text box. Typing an article followed by a space moves it to the matching radio button and strips
 * it from the text. The image appears at once if it opens soon after loading, and fades in
 * otherwise.
 */
using Taldeno.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Globalization;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Taldeno.Util;

// The User Control item template is documented at http://go.microsoft.com/fwlink/?LinkId=234236

namespace Taldeno.Controls
{
    public sealed partial class NameChallenge : SessionChallenge
    {
        /// <summary>
        /// Tick count recorded when the image element loads. ImageOpened compares its own time
        /// against this value to decide whether to animate.
        /// </summary>
        private int _nameImageLoadedTime = 0;

        public NameChallenge()
        {
            this.InitializeComponent();

            // Both keys exist from the start, so the handlers can index them without checking
            // first.
            var guess = new Dictionary<string, string>();
            guess.Add("article", "");
            guess.Add("word", "");
            this.Guess = guess;
        }

        private void nameImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            var img = (Image)sender;
            // For example, if the image loads at 10000 and opens at 10300, the 300 ms gap is under
            // 500, so it shows immediately. A slower open fades from 0 to 1 over 200 ms.
            if (Environment.TickCount - _nameImageLoadedTime < 500)
            {
                img.Opacity = 1;
            }
            else
            {
                GraphicsUtils.AnimateDouble(img, "Opacity", 0, 1, 200);
            }
        }

        private void nameImage_Loaded(object sender, RoutedEventArgs e)
        {
            this._nameImageLoadedTime = Environment.TickCount;
        }

        private void nameChallenge_Checked(object sender, RoutedEventArgs e)
        {
            ((Dictionary<string, string>)this.Guess)["article"] = (string)((RadioButton)sender).Content;
            // Re-runs the text validation, which reads only the text box, so the button state
            // reflects the new article. The null arguments are never used.
            this.nameChallenge_TextChanged(null, null);
            if (String.IsNullOrEmpty(this.nameInput.Text))
            {
                this.nameInput.Focus(Windows.UI.Xaml.FocusState.Programmatic);
            }
        }

        private void nameChallenge_TextChanged(object sender, RoutedEventArgs e)
        {
            string text = this.nameInput.Text;
            // On this path the text is cleared and checking is disabled, and Guess["word"] is left
            // unchanged because the method returns early.
            if (String.IsNullOrEmpty(text?.Trim()))
            {
                this.nameInput.Text = "";
                this.CheckButton.IsEnabled = false;
                return;
            }
            NameElement nameElement = (NameElement)this.DataContext;
            if (nameElement.ShownArticles != null)
            {
                var containsStart = false;
                foreach (var article in nameElement.ShownArticles)
                {
                    // Example: with articles "der" and "die" and text "die Katze", the prefix "die
                    // " matches. The radio button showing "die" is checked, the others are
                    // unchecked, and the text becomes "Katze".
                    if (text.StartsWith(article + " "))
                    {
                        containsStart = true;
                        foreach (RadioButton radioButton in Utils.FindElements<RadioButton>(this).Cast<RadioButton>())
                        {
                            radioButton.IsChecked = (bool?)((string)radioButton.Content == article);
                        }
                        // A null entry becomes " " when concatenated, so it matches text that
                        // starts with a space. No radio button equals null, so all of them end up
                        // unchecked and the text is kept.
                        if (article == null)
                        {
                            break;
                        }
                        // Only the first matching article is stripped, including its trailing
                        // space, and the loop stops there.
                        this.nameInput.Text = text.Substring(article.Length + 1);
                        break;
                    }
                }
                // The word is already known to be non-blank. Checking also needs either a
                // previously chosen article or one that was just typed.
                this.CheckButton.IsEnabled = (!String.IsNullOrEmpty(((Dictionary<string, string>)this.Guess)["article"]) || containsStart);
            }
            else
            {
                // When no articles are offered, a non-blank word alone is enough.
                this.CheckButton.IsEnabled = true;
            }
            ((Dictionary<string, string>)this.Guess)["word"] = this.nameInput.Text;
        }

        private void nameInput_Loaded(object sender, RoutedEventArgs e)
        {
            if (DuoApp.DeviceFamily == "Windows.Desktop")
            {
                this.nameInput.Focus(Windows.UI.Xaml.FocusState.Programmatic);
            }
        }
    }
}
