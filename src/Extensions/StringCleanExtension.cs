/*
 * Drops the space after each apostrophe, except in " po' ", which is parked as '#' meanwhile.
 */
namespace Taldeno.Extensions {
    public static class StringCleanExtension {
        public static string Clean(this string source) {
            return source.Replace(" po' ", "#").Replace("' ", "'").Replace("#", " po' ");
        }
    }
}
