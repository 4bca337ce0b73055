namespace Taldeno
{
    using Windows;
    using Windows.ApplicationModel;
    using Windows.Security.ExchangeActiveSyncProvisioning;
    using Windows.UI.Core;
    using Windows.UI.ViewManagement;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Navigation;
    using Windows.UI.Xaml.Media.Animation;
    using Windows.Storage;
    using Taldeno.Extensions;
    using Taldeno.Models;
    using Taldeno.Util;
    using Newtonsoft.Json.Linq;
    using Windows.UI.Input;

    public static class Program
    {
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", " 4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        static void Main(string[] args)
        {
            Windows.UI.Xaml.Application.Start((p) => new App());
        }
    }

}
