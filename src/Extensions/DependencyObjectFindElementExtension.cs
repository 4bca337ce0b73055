using System.Linq;
using Taldeno.Util;
using Windows.UI.Xaml;

namespace Taldeno.Extensions {
    public static class DependencyObjectFindElementExtension {
        /// <summary>
        /// The first element of type T below the source, or null when there is none yet.
        /// </summary>
        public static T FindElement<T>(this DependencyObject source) where T : DependencyObject {
            return Utils.FindElements<T>(source).FirstOrDefault();
        }
    }
}
