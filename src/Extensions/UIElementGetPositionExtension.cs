using Taldeno.Util;
using Windows.Foundation;
using Windows.UI.Xaml;

namespace Taldeno.Extensions {
    public static class UIElementGetPositionExtension {
        public static Point GetPosition(this UIElement source, UIElement ancestor) {
            return GraphicsUtils.GetPosition(source, ancestor);
        }
    }
}
