/*
 * Lowercases a string only when a user is signed in and their from-language is in a fixed list;
 * otherwise the string is returned unchanged.
 */
using System;

namespace Taldeno.Extensions {
    public static class StringToDesignCaseExtension {
        private static readonly string[] LowercasedLanguages = new [] {
            "cs", "el", "en", "es", "fr", "hu", "id", "it", "nl-NL", "pl", "pt", "ro", "ru", "uk", "vi"
        };

        public static string ToDesignCase(this string source) {
            // Any exception, such as one from a null source, is swallowed and the input is
            // returned as it came.
            try {
                if (DuoApp.User != null &&
                        Array.IndexOf(LowercasedLanguages, DuoApp.User.FromLanguage) != -1) {
                    source = source.ToLower();
                }
            } catch (Exception) {
                // Ignored
            }
            return source;
        }
    }
}
