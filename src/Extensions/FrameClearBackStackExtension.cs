using Taldeno.Util;
using Windows.UI.Xaml.Controls;

namespace Taldeno.Extensions {
    public static class FrameClearBackStackExtension {
        public static void ClearBackStack(this Frame source) {
            GraphicsUtils.ClearBackStack(source);
        }
    }
}
