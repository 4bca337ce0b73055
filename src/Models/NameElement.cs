/*
 * Models a naming challenge read from JSON. After deserialization it builds a localized header
 * from the prompt and loads the first image. It also trims the article list to at most three
 * choices, never dropping an article that the first correct solution starts with. Grading joins
 * the article and the word and compares the result with the first correct solution. On a match it
 * marks itself correct without a network call; otherwise it records the guess parts and defers to
 * DuoApi.GetSolution, whose result sets Correct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Taldeno.Extensions;
using Taldeno.Util;
using Newtonsoft.Json;
using Windows.UI.Xaml.Media.Imaging;

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class NameElement : SessionElement
    {
        [JsonProperty(PropertyName = "articles")]
        public string[] Articles { get; set; }

        [JsonProperty(PropertyName = "guess")]
        public string[] Guess { get; set; }

        [JsonProperty(PropertyName = "prompt")]
        public string Hint { get; set; }

        [JsonProperty(PropertyName = "images")]
        public string[] Images { get; set; }

        /// <summary>
        /// Not serialized; filled in PostDeserialize and stays null when either the articles or the
        /// solutions are absent.
        /// </summary>
        public string[] ShownArticles { get; set; }

        public string DisplayHint { get; set; }

        public BitmapImage ImageSource { get; set; }

        [JsonProperty(PropertyName = "example")]
        public bool Example { get; set; }

        private static readonly int MaxArticlesShown = 3;

        [OnDeserialized]
        public void PostDeserialize(System.Runtime.Serialization.StreamingContext context)
        {
            this.IsTextPredictionEnabled = false;
            this.DisplayHint = Utils.GetString("nameChallengeHeader/text", new Dictionary<string, dynamic> { { "prompt", this.Hint } });
            // Requires at least one absolute image URL; an empty or missing array throws here.
            this.ImageSource = new BitmapImage(new Uri(this.Images[0]));
            
            if (this.Articles != null && this.CorrectSolutions != null)
            {
                var shownArticles = new List<string>(this.Articles);
                // Example: with five articles, randomly chosen ones are removed until three
                // remain.
                while (shownArticles.Count > MaxArticlesShown)
                {
                    string randomArticle = shownArticles[Utils.Random.Next(shownArticles.Count)];
                    // A pick that the first correct solution starts with is skipped and the loop
                    // draws again, so that article always survives.
                    if (!this.CorrectSolutions[0].StartsWith(randomArticle)) shownArticles.Remove(randomArticle);
                }

                this.ShownArticles = shownArticles.ToArray();
            }
        }

        public async override Task<SessionElement> Grade(object guess)
        {
            // The guess must be a dictionary with "article" and "word" keys; another type or a
            // missing key throws.
            var guessParts = (Dictionary<string, string>) guess;
            // With an empty article, " word" trims to "word", so article-less answers compare
            // cleanly; "der" plus "Hund" gives "der Hund".
            if (
                    (guessParts["article"] + " " + guessParts["word"]).Trim().Clean() == 
                    this.CorrectSolutions[0]
                )
            {
                this.Correct = true;
                return this;
            }
            else
            {
                var usedGuess = new List<string>();
                // An empty article is left out, so the guess sent for solving holds only the word.
                if (guessParts["article"].Length > 0)
                    usedGuess.Add(guessParts["article"]);
                usedGuess.Add(guessParts["word"]);
                this.Guess = usedGuess.ToArray();
                var result = await DuoApi.GetSolution(this);
                this.Correct = result.Correct;
                return result;
            }
        }
    }
}
