/*
 * Runs a Task or WinRT IAsyncAction without the caller awaiting it. Each async void wrapper
 * discards any exception the work throws, so the caller sees neither completion nor failure.
 */
using System;
using System.Threading.Tasks;
using Taldeno.Util;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace Taldeno.Extensions {
    public static class TaskFireAndForgetExtension {
        public static async void FireAndForget(this Task source) {
            try {
                await source;
            } catch (Exception) {
                // Ignored
            }
        }
        
        public static async void FireAndForget(this IAsyncAction source) {
            try {
                await source;
            } catch (Exception) {
                // Ignored
            }
        }
    }
}
