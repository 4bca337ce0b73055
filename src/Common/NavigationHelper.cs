using System;
using System.Collections.Generic;
using Windows.Phone.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace Taldeno.Common
{
    /// <summary>
    /// Keeps a page's state in the frame's session state (see SuspensionManager) and goes back on
    /// the hardware Back button while the page is shown.
    /// </summary>
    public class NavigationHelper : DependencyObject
    {
        private Page Page { get; set; }
        private Frame Frame { get { return this.Page.Frame; } }
        private string _pageKey;

        public NavigationHelper(Page page)
        {
            this.Page = page;
            this.Page.Loaded += (sender, e) => HardwareButtons.BackPressed += HardwareButtons_BackPressed;
            this.Page.Unloaded += (sender, e) => HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
        }

        public event LoadStateEventHandler LoadState;
        public event SaveStateEventHandler SaveState;

        public bool CanGoBack()
        {
            return this.Frame != null && this.Frame.CanGoBack;
        }

        public void GoBack()
        {
            if (this.CanGoBack()) this.Frame.GoBack();
        }

        /// <summary>
        /// A press another handler has taken, or one with nowhere to go back to, is left alone.
        /// </summary>
        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            if (!e.Handled && this.CanGoBack())
            {
                e.Handled = true;
                this.GoBack();
            }
        }

        /// <summary>
        /// A new page drops the state of the pages that were ahead of it; a page come back to gets
        /// the state it saved, when there is one.
        /// </summary>
        public void OnNavigatedTo(NavigationEventArgs e)
        {
            var frameState = SuspensionManager.SessionStateForFrame(this.Frame);
            this._pageKey = "Page-" + this.Frame.BackStackDepth;

            if (e.NavigationMode == NavigationMode.New)
            {
                var nextPageKey = this._pageKey;
                var nextPageIndex = this.Frame.BackStackDepth;
                while (frameState.Remove(nextPageKey))
                {
                    nextPageIndex++;
                    nextPageKey = "Page-" + nextPageIndex;
                }
                LoadState?.Invoke(this, new LoadStateEventArgs(e.Parameter, null));
            }
            else
            {
                object pageState;
                frameState.TryGetValue(this._pageKey, out pageState);
                LoadState?.Invoke(this, new LoadStateEventArgs(e.Parameter, pageState as Dictionary<string, object>));
            }
        }

        public void OnNavigatedFrom(NavigationEventArgs e)
        {
            var frameState = SuspensionManager.SessionStateForFrame(this.Frame);
            var pageState = new Dictionary<string, object>();
            SaveState?.Invoke(this, new SaveStateEventArgs(pageState));
            frameState[this._pageKey] = pageState;
        }
    }

    public delegate void LoadStateEventHandler(object sender, LoadStateEventArgs e);

    public delegate void SaveStateEventHandler(object sender, SaveStateEventArgs e);

    public class LoadStateEventArgs : EventArgs
    {
        public LoadStateEventArgs(object navigationParameter, Dictionary<string, object> pageState)
        {
            this.NavigationParameter = navigationParameter;
            this.PageState = pageState;
        }

        public object NavigationParameter { get; private set; }
        public Dictionary<string, object> PageState { get; private set; }
    }

    public class SaveStateEventArgs : EventArgs
    {
        public SaveStateEventArgs(Dictionary<string, object> pageState)
        {
            this.PageState = pageState;
        }

        public Dictionary<string, object> PageState { get; private set; }
    }
}
