/*
 * Expands a mustache-style template against a dictionary of variables in three passes:
 * {{#pluralize}} blocks, then {{#_iv}} blocks, then bare {{name}} tags. The order matters because
 * a plural block names its count as a bare {{name}} inside its JSON body, and the last pass would
 * rewrite that tag before the block is read. The plural form is chosen by a per-language rule
 * picked from the current user's from-language; the static constructor flattens the rule table
 * into a per-code lookup before any call.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Taldeno.Util;
using Newtonsoft.Json;

namespace Taldeno.Extensions {
    public static class StringMustacheExtension {
        /// <summary>
        /// Non-greedy bodies let several blocks on one line match separately instead of one match
        /// running from the first opener to the last closer.
        /// </summary>
        private static readonly Regex PluralizeTagRegex = new Regex(@"{{#pluralize}}(.+?){{/pluralize}}");
        private static readonly Regex IvTagRegex = new Regex(@"{{#_iv}}{{(\w+?)}}(.*?){{/_iv}}");
        private static readonly Regex VariableTagRegex = new Regex(@"{{(\w+?)}}");

        /// <summary>
        /// Each rule maps a count to the index of the plural form. Traced: for Polish, 22 gives 22
        /// % 10 = 2 and 22 % 100 = 22, so index 1; 12 has 12 % 100 below 20, so index 2; for
        /// Russian, 21 gives index 0.
        /// </summary>
        private static readonly Dictionary<string[], Func<int, int>> PluralizationRules = new Dictionary<string[], Func<int, int>> {
            { new [] { "cs" }, n => n == 1 ? 0 : (n >= 2 && n <= 4) ? 1 : 2 },
            { new [] { "fr", "tr" }, n => n <= 1 ? 0 : 1 },
            { new [] { "id", "ja", "ko", "vi", "zs", "zt" }, n => 0 },
            { new [] { "pl" }, n => n == 1 ? 0 : (n % 10 >= 2 && n % 10 <= 4) && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2 },
            { new [] { "ru", "uk" }, n => n % 10 == 1 && n % 100 != 11 ? 0 : (n % 10 >= 2 && n % 10 <= 4) && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2 },
            { new [] { "de", "el", "en", "es", "hi", "hu", "it", "dn", "pt" }, n => n == 1 ? 0 : 1 },
            { new [] { "ro" }, n => n == 1 ? 0 : (n == 0 || (n % 100 > 0 && n % 100 < 20)) ? 1 : 2 }
        };

        private static readonly Dictionary<string, Func<int, int>> PluralizationLambdas;

        static StringMustacheExtension() {
            PluralizationLambdas = new Dictionary<string, Func<int, int>>();
            foreach (KeyValuePair<string[], Func<int, int>> pair in PluralizationRules) {
                foreach (string language in pair.Key) {
                    // Add throws on a repeated key, so each language code may appear in only one
                    // rule group.
                    PluralizationLambdas.Add(language, pair.Value);
                }
            }
        }
        
        public static string Mustache(this string source, Dictionary<string, object> variables = null) {
            if (variables == null) {
                return source;
            }

            Match match = PluralizeTagRegex.Match(source);
            while (match.Success) {
                string[] tokens = JsonConvert.DeserializeObject<string[]>(match.Groups[1].Captures[0].Value);
            
                string key = tokens[tokens.Length - 1];
                // Strips two braces from each end, so "{{n}}" becomes "n". The body's last element
                // must be that count tag, and the earlier elements are the forms, e.g.
                // ["apple","apples","{{n}}"] with n = 3 in English yields "apples".
                key = key.Substring(2, key.Length - 4);

                object number = variables[key];
                int index = (int)PluralizationLambdas[
                    Utils.LanguageAbbrevs[DuoApp.User.FromLanguage]].DynamicInvoke(number);

                // NextMatch keeps scanning the string as it was before replacement, while Replace
                // swaps every identical block at once, so a repeated block is resolved the first
                // time it is seen.
                source = source.Replace(match.Value, tokens[index]);
                match = match.NextMatch();
            }
            
            match = IvTagRegex.Match(source);
            while (match.Success) {

                string key = "language_" + variables[match.Groups[1].Captures[0].Value];
            
                string context = match.Groups[2].Captures[0].Value;
                if (context.StartsWith("||")) {
                    // A context after "||" becomes a suffix: a variable holding fr with "||in
                    // sentence" looks up "language_fr-in_sentence".
                    key += "-" + StripNonAlphanumeric(context.Substring(2));
                }
                source = source.Replace(match.Value, Utils.GetString(key));
                match = match.NextMatch();
            }
            
            match = VariableTagRegex.Match(source);
            while (match.Success) {
                source = source.Replace(match.Value, variables[match.Groups[1].Captures[0].Value].ToString());
                match = match.NextMatch();
            }

            return source;
        }

        private static string StripNonAlphanumeric(string context) {
            char[] chars = context.ToCharArray();
            for (int i = 0; i < chars.Length; i++) {
                if (!Char.IsLetterOrDigit(chars[i])) {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }
    }
}
