using System.Collections.Generic;
using System.Linq;
using Taldeno.Common;
using Taldeno.Models;
using Taldeno.Util;
using Newtonsoft.Json;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace Taldeno.Pages
{
    /// <summary>
    /// One skill of the tree, given as JSON: its lessons with their words, and practice once every
    /// lesson is finished or a test to skip the skill before that.
    /// </summary>
    public sealed partial class SkillPage : BasePage
    {
        private Skill _skill;

        public SkillPage()
        {
            this.InitializeComponent();

            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            GraphicsUtils.SetChromeColors("DuoWhite", true);

            this._skill = JsonConvert.DeserializeObject<Skill>((string)e.Parameter);
            this.skillName.Text = this._skill.Name;

            // Lessons are counted from 1, as the server counts them.
            var lessonItems = new List<LessonItem>();
            for (var i = 0; i < this._skill.Lessons; i++)
            {
                lessonItems.Add(new LessonItem
                {
                    Number = i + 1,
                    Title = Utils.GetString("skillLesson", new Dictionary<string, object> { { "number", i + 1 } }),
                    Words = this._skill.LessonWords != null && i < this._skill.LessonWords.Length ? string.Join(", ", this._skill.LessonWords[i]) : ""
                });
            }
            this.lessons.ItemsSource = lessonItems;

            var finished = this._skill.FinishedLessons == this._skill.Lessons;
            this.practice.Visibility = finished ? Visibility.Visible : Visibility.Collapsed;
            this.testOut.Visibility = finished ? Visibility.Collapsed : Visibility.Visible;
        }

        private void lesson_Click(object sender, RoutedEventArgs e)
        {
            this.StartSession("lessonParameterType", new Dictionary<string, object> { { "lessonNumber", ((Button)sender).Tag } });
        }

        private void practice_Click(object sender, RoutedEventArgs e)
        {
            this.StartSession("skillPracticeParameterType");
        }

        private void testOut_Click(object sender, RoutedEventArgs e)
        {
            this.StartSession("skillTestParameterType");
        }

        private void StartSession(string type, Dictionary<string, object> parameters = null)
        {
            this.Frame.Navigate(typeof(SessionPage), JsonConvert.SerializeObject(Utils.Extend(parameters, new Dictionary<string, object>
            {
                { "type", type },
                { "id", this._skill.Id }
            })));
        }

        public class LessonItem
        {
            public int Number { get; set; }
            public string Title { get; set; }
            public string Words { get; set; }
        }
    }
}
