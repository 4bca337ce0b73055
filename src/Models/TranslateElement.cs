/*
 * Models one translation exercise read from JSON and prepares it for display and grading. After
 * deserialization it decides on audio autoplay, starts a hint request and splits the prompt into
 * per-word text blocks. Grading settles an exact token match locally and sends anything else to
 * DuoApi.GetSolution. GenerateTapTokens builds a shuffled word bank that fits a pixel-measured row
 * budget, and sets its results only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Taldeno.Extensions;
using Taldeno.Util;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Newtonsoft.Json;

namespace Taldeno.Models {
    /// <summary>
    /// OptIn means only the [JsonProperty] members are filled from JSON; the properties in the
    /// region below are set at runtime.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TranslateElement : SessionElement {
        private static readonly int MaxRows = 6;
        /// <summary>
        /// The answer area reserves at least two rows even when the correct tokens fit on one.
        /// </summary>
        private static readonly int MinSolutionRows = 2;

        #region JSON deserialization
        
        [JsonProperty(PropertyName = "guess")]
        public string Guess { get; set; }

        [JsonProperty(PropertyName = "sourceLanguage")]
        public string SourceLanguage { get; set; }

        [JsonProperty(PropertyName = "targetLanguage")]
        public string TargetLanguage { get; set; }

        [JsonProperty(PropertyName = "prompt")]
        public string Text { get; set; }

        [JsonProperty(PropertyName = "tts")]
        public string Tts { get; set; }
        
        [JsonProperty(PropertyName = "correctTokens")]
        public string[] CorrectTokens { get; set; }

        [JsonProperty(PropertyName = "wrongTokens")]
        public string[] WrongTokens { get; set; }

        [JsonProperty(PropertyName = "hintedWords")]
        public HashSet<string> HintedWords { get; set; } = new HashSet<string>();

        #endregion JSON deserialization

        #region Properties

        public List<Button> TapButtons { get; set; }

        public int SolutionRows { get; set; }

        public bool IsTap { get; set; }

        public bool AutoPlay { get; set; }

        public Visibility ButtonVisibility { get; set; }

        public string AudioSource { get; set; }

        public Task<Hint> HintTask { get; set; }
        
        public List<Inline> Inlines { get; set; }

        #endregion Properties

        // JSON deserialization callback
        [OnDeserialized]
        public void PostDeserialize(StreamingContext context) {
            IsTap = false;
            IsTextPredictionEnabled = TargetLanguage == DuoApp.User.FromLanguage;
            // Audio plays automatically only when the prompt is not in the user's from-language
            // and a TTS source exists.
            AutoPlay = SourceLanguage != DuoApp.User.FromLanguage && Tts != null;
            ButtonVisibility = AutoPlay ? Visibility.Visible : Visibility.Collapsed;
            AudioSource = AutoPlay ? Tts : null;
            // The hint request starts here without being awaited; callers await HintTask when they
            // need the result.
            HintTask = DuoApi.GetHint(SourceLanguage, TargetLanguage, Text);

            Inlines = new List<Inline>();
            string[] tokens = Text.Replace(" ", "#\u00A0#").Split('#');
            foreach (string token in tokens) {
                Inlines.Add(new InlineUIContainer() {
                    Child = new TextBlock() {
                        Text = token
                    }
                });
            }
        }

        /// <summary>
        /// The guess must be a string or a string array; any other type fails at the array cast.
        /// </summary>
        public override async Task<SessionElement> Grade(object guess) {

            string cleanedGuess;
            if (guess is string) {
                cleanedGuess = (string)guess;
            } else {
                string[] tokens = (string[])guess;
                // An exact, case-sensitive, in-order match with CorrectTokens is accepted without
                // a server call, and Guess is left unchanged in that case.
                if (CorrectTokens.SequenceEqual(tokens)) {
                    Correct = true;
                    return this;
                }
                // The tokens are joined with spaces, and Clean then drops the space after
                // apostrophes: ["l'", "homme"] becomes "l'homme".
                cleanedGuess = string.Join(" ", tokens).Clean();
            }

            Guess = cleanedGuess;

            SessionElement result = await DuoApi.GetSolution(this);
            Correct = result.Correct;
            return result;
        }

        /// <summary>
        /// Every false return leaves TapButtons, SolutionRows and IsTap untouched.
        /// </summary>
        public bool GenerateTapTokens(int maxRows, double availableWidth) {
            if (CorrectTokens == null || WrongTokens == null) {
                return false;
            }

            List<Button> buttons = new List<Button>();
            HashSet<string> textSet = new HashSet<string>();

            foreach (string text in CorrectTokens) {
                buttons.Add(GenerateTokenButton(text));
                textSet.Add(text.ToLower());
            }

            if (maxRows > MaxRows) {
                maxRows = MaxRows;
            }
            // Rows are measured for the correct tokens in their original order. With maxRows 6 and
            // a one-row sentence, 2 rows are reserved and 4 remain for the bank.
            int solutionRows = CountSentenceRows(buttons, availableWidth);
            if (solutionRows < MinSolutionRows) {
                solutionRows = MinSolutionRows;
            }
            if (solutionRows > maxRows) {
                return false;
            }
            int availableRows = maxRows - solutionRows;
            List<Button> finalButtons = buttons.OrderBy(x => Utils.Random.Next()).ToList();

            // Shuffling can change how the tokens wrap, so the shuffled set is measured again
            // against the remaining rows.
            if (CountSentenceRows(finalButtons, availableWidth) > availableRows) {
                return false;
            }

            // Distractors come in random order and skip any that equal a correct token when case
            // is ignored. Next(Count) picks an index below Count, so a distractor is never placed
            // last. A distractor is removed again if the bank would then exceed its rows.
            foreach (string token in WrongTokens.OrderBy(x => Utils.Random.Next())) {
                if (!textSet.Contains(token.ToLower())) {
                    Button button = GenerateTokenButton(token);
                    int insertAt = Utils.Random.Next(finalButtons.Count);
                    finalButtons.Insert(insertAt, button);
                    if (CountSentenceRows(finalButtons, availableWidth) > availableRows) {
                        finalButtons.RemoveAt(insertAt);
                    }
                }
            }

            // Don't generate tap tokens if there is no unique extra token
            if (finalButtons.Count == buttons.Count) {
                return false;
            }

            TapButtons = finalButtons;
            SolutionRows = solutionRows;
            IsTap = true;
            return true;
        }

        private Button GenerateTokenButton(string text) {
            TextBlock textBlock = new TextBlock() { Text = text, Style = Utils.GetStyle("TapChallengeText") };
            GraphicsUtils.Measure(textBlock);
            Button button = new Button() {
                Content = textBlock,
                Style = Utils.GetStyle("TapChallengeButton"),
                RenderTransform = new TranslateTransform()
            };
            return button;
        }

        /// <summary>
        /// Simulates left-to-right wrapping and adds 23 to each measured width as spacing. With
        /// availableWidth 300 and widths 100, 120 and 90, the running widths are 123, then 266,
        /// then 379; 379 exceeds 300, so the third token starts row 2 and the result is 2. An empty
        /// list still counts as 1 row.
        /// </summary>
        private int CountSentenceRows(IEnumerable<Button> tokens, double availableWidth) {
            int rows = 1;
            double currentRowWidth = 0;

            foreach (Button token in tokens) {
                GraphicsUtils.Measure(token);
                double tokenFullWidth = token.DesiredSize.Width + 23;
                if (currentRowWidth + tokenFullWidth > availableWidth) {
                    rows++;
                    currentRowWidth = 0;
                }
                currentRowWidth += tokenFullWidth;
            }

            return rows;
        }
    }
}
