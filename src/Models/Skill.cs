/*
 * Models a skill-tree entry and, after deserialization, derives its display state: an icon name
 * from IconId plus an optional suffix, and a theme brush. A locked skill is gray with a "-locked"
 * suffix. An accessible skill at full strength is gold with a "-gold" suffix. Any other skill
 * takes its color from the IconColors table keyed by icon id, with blue as the fallback. IconId
 * defaults to 40 in the constructor, so JSON without an iconId still gets a mapped icon.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Taldeno.Extensions;
using Taldeno.Util;
using Newtonsoft.Json;
using Windows.UI.Xaml.Media;
// ReSharper disable InconsistentNaming

namespace Taldeno.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Skill
    {
        private const int DefaultIconId = 40;
        /// <summary>
        /// Ids without an entry, such as 42, get the "DuoBlue" fallback in PostDeserialize.
        /// </summary>
        private static readonly Dictionary<int, string> IconColors = new Dictionary<int, string> {
              {1, "DuoBlue"} , {2, "DuoRed"}   , {3, "DuoRed"}   , {4, "DuoGreen"}  , {5, "DuoGreen"},
              {6, "DuoBlue"} , {7, "DuoBlue"}  , {8, "DuoGreen"} , {9, "DuoGreen"}  , {10, "DuoRed"},
              {11, "DuoGreen"}, {12, "DuoGreen"}, {13, "DuoRed"}  , {14, "DuoBlue"}  , {15, "DuoGreen"},
              {16, "DuoRed"}  , {17, "DuoGreen"}, {18, "DuoRed"}  , {19, "DuoGreen"}, {20, "DuoBlue"},
              {21, "DuoGreen"}, {22, "DuoBlue"} , {23, "DuoRed"}  , {24, "DuoBlue"}  , {25, "DuoBlue"},
              {26, "DuoRed"}  , {27, "DuoBlue"} , {28, "DuoGreen"}, {29, "DuoBlue"}, {30, "DuoRed"},
              {31, "DuoGreen"}, {32, "DuoBlue"} , {33, "DuoRed"}  , {34, "DuoGreen"}, {35, "DuoGreen"},
              {36, "DuoBlue"} , {37, "DuoBlue"}, {38, "DuoRed"}  , {39, "DuoBlue"}, {40, "DuoRed"},
              {41, "DuoGreen"}, {43, "DuoRed"}  , {44, "DuoGreen"}, {45, "DuoRed"}  , {46, "DuoRed"},
              {47, "DuoRed"}  , {48, "DuoGreen"}, {49, "DuoGreen"}, {50, "DuoBlue"}  , {51, "DuoBlue"},
              {52, "DuoRed"}  , {53, "DuoBlue"} , {63, "DuoPurple"}, {64, "DuoPurple"}, {65, "DuoPurple"},
              {66, "DuoPurple"} };

        public Skill()
        {
            // Set before population, so JSON without "iconId" keeps 40 while a present value
            // overwrites it.
            this.IconId = DefaultIconId;
        }

        [JsonProperty(PropertyName = "accessible")]
        public bool Accessible { get; set; }

        [JsonProperty(PropertyName = "bonus")]
        public bool Bonus { get; set; }

        [JsonProperty(PropertyName = "finishedLessons")]
        public int FinishedLessons { get; set; }

        [JsonProperty(PropertyName = "iconId")]
        public int IconId { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "lessons")]
        public int Lessons { get; set; }

        [JsonProperty(PropertyName = "lessonWords")]
        public string[][] LessonWords { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "shortName")]
        public string ShortName { get; set; }

        [JsonProperty(PropertyName = "strength")]
        public double Strength { get; set; }

        [JsonProperty(PropertyName = "weakWords")]
        public string[] WeakWords { get; set; }

        public SolidColorBrush Color { get; set; }

        public string IconName { get; set; }

        [OnDeserialized]
        public void PostDeserialize(StreamingContext context)
        {
            IconName = IconId.ToString();
            // Accessibility is checked first, so a locked skill at strength 1 is still gray, not
            // gold.
            if (!Accessible)
            {
                Color = GraphicsUtils.GetThemeBrush("DuoGray");
                IconName += "-locked";
            }
            else
            {
                // Exact equality: a strength of 0.999 is not gold and falls through to the table
                // color.
                if (Strength == 1)
                {
                    Color = GraphicsUtils.GetThemeBrush("DuoGold");
                    IconName += "-gold";
                    // The early return skips the table lookup, so gold always wins over the icon's
                    // own color.
                    return;
                }
                
                // Example: accessible IconId 2 at strength 0.5 gives the name "2" and the DuoRed
                // brush; locked IconId 7 gives "7-locked" and gray.
                string colorName = IconColors.Get(IconId, "DuoBlue");
                Color = GraphicsUtils.GetThemeBrush(colorName);
            }
            
        }
    }
}
