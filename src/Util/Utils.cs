using System;
using System.Collections.Generic;
using System.Linq;
using Taldeno.Extensions;
using Windows.ApplicationModel.Resources;
using Windows.Globalization;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace Taldeno.Util
{
    public static class Utils
    {
        /// <summary>
        /// Language id → short code. The codes are the ids themselves, except Dutch and Norwegian,
        /// whose codes are the ones the pluralization rules use.
        /// </summary>
        public static readonly Dictionary<string, string> LanguageAbbrevs =
            "ca cs cy da de el en eo es fr ga gn he hi hu id it ja ko pl pt ro ru sv tr uk vi zs zt"
                .Split(' ')
                .ToDictionary(id => id, id => id);

        public static readonly Dictionary<string, string> LanguageIds;

        public static readonly Random Random = new Random();

        private static readonly ResourceLoader ResourceLoader = new ResourceLoader();

        static Utils()
        {
            LanguageAbbrevs["nl-NL"] = "dn";
            LanguageAbbrevs["no-BO"] = "nb";
            LanguageIds = LanguageAbbrevs.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
        }

        public static string GetString(string key, Dictionary<string, object> variables = null)
        {
            return ResourceLoader.GetString(key).Mustache(variables);
        }

        public static Style GetStyle(string key)
        {
            return GetResource<Style>(key);
        }

        public static T GetResource<T>(string key)
        {
            return (T)Application.Current.Resources[key];
        }

        public static void SetResource(string key, object value)
        {
            Application.Current.Resources[key] = value;
        }

        public static long GetUnixTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Copies every entry of the sources into the target, later sources winning; a null target
        /// becomes a new dictionary and null sources are skipped.
        /// </summary>
        public static Dictionary<string, T> Extend<T>(Dictionary<string, T> target, params Dictionary<string, T>[] sources)
        {
            target = target ?? new Dictionary<string, T>();
            foreach (var source in sources)
            {
                if (source == null) continue;
                foreach (var pair in source)
                {
                    target[pair.Key] = pair.Value;
                }
            }
            return target;
        }

        public static List<DependencyObject> GetChildren(DependencyObject parent)
        {
            var children = new List<DependencyObject>();
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                children.Add(VisualTreeHelper.GetChild(parent, i));
            }
            return children;
        }

        /// <summary>
        /// Every element of type T below the parent, in tree order.
        /// </summary>
        public static List<T> FindElements<T>(DependencyObject parent) where T : DependencyObject
        {
            var found = new List<T>();
            foreach (var child in GetChildren(parent))
            {
                if (child is T)
                {
                    found.Add((T)child);
                }
                found.AddRange(FindElements<T>(child));
            }
            return found;
        }

        /// <summary>
        /// The first element below the parent whose Tag is the given string, or null.
        /// </summary>
        public static FrameworkElement FindTag(DependencyObject parent, string tag)
        {
            return FindElements<FrameworkElement>(parent).FirstOrDefault(e => e.Tag as string == tag);
        }

        public static void Alert(string message, string title = null)
        {
            new MessageDialog(message, title ?? "").ShowAsync().AsTask().FireAndForget();
        }

        /// <summary>
        /// A bare name such as "right_answer" is one of the app's own sounds; a web address is
        /// played from the cache once it has been downloaded.
        /// </summary>
        public static void PlaySound(MediaElement player, string source)
        {
            player.Source = source.Contains("://")
                ? StorageUtils.GetWebFile(new Uri(source))
                : new Uri("ms-appx:///Assets/Sounds/" + source + ".wav");
            player.Play();
        }

        public static string GetTimezone()
        {
            return TimeZoneInfo.Local.Id;
        }

        public static string GetRandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Range(0, length).Select(i => chars[Random.Next(chars.Length)]).ToArray());
        }

        /// <summary>
        /// The UI language as an app language id: the override when one is set, else the device's
        /// first language; "nl-NL" stays whole, other tags go by their first part, e.g. "en-US" is
        /// "en", and a language the app does not know is "en".
        /// </summary>
        public static string GetAppUiLanguage()
        {
            var language = ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(language))
            {
                language = ApplicationLanguages.Languages[0];
            }
            if (LanguageAbbrevs.ContainsKey(language))
            {
                return language;
            }
            var primary = language.Split('-')[0];
            return LanguageAbbrevs.ContainsKey(primary) ? primary : "en";
        }

        public static void SetAppUiLanguage(string language)
        {
            ApplicationLanguages.PrimaryLanguageOverride = language;
        }
    }
}
