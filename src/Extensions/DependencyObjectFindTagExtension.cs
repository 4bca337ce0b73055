using Taldeno.Util;
using Windows.UI.Xaml;

namespace Taldeno.Extensions {
    public static class DependencyObjectFindTagExtension {
        public static FrameworkElement FindTag(this DependencyObject source, string tag) {
            return Utils.FindTag(source, tag);
        }
    }
}
