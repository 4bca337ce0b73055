/*
 * A tappable tile showing one option of a select challenge. Whenever its option or its selected
 * flag changes, it swaps the border and caption styles. Pressing it plays the option's audio, and
 * its image fades in only when loading took a while.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Taldeno.Models;
using Taldeno.Util;

namespace Taldeno.Controls
{
    public sealed partial class SelectChallengeCell : UserControl
    {
        /// <summary>
        /// Both properties share OnPropertyChanged, so setting either one restyles the cell through
        /// Render.
        /// </summary>
        public static readonly DependencyProperty SelectOptionProperty =
           DependencyProperty.Register("SelectOption", typeof(SelectOption), typeof(SelectChallengeCell),
               new PropertyMetadata(null, OnPropertyChanged));

        public static readonly DependencyProperty IsSelectedProperty =
           DependencyProperty.Register("IsSelected", typeof(Boolean), typeof(SelectChallengeCell),
               new PropertyMetadata(false, OnPropertyChanged));

        public SelectChallengeCell()
        {
            InitializeComponent();
            // IsSelected defaults to false here, so this applies the inactive styles before any
            // property is set.
            Render();
        }

        public SelectOption SelectOption
        {
            get { return (SelectOption)GetValue(SelectOptionProperty); }
            set { SetValue(SelectOptionProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            SelectChallengeCell s = (SelectChallengeCell)sender;
            s.Render();
        }

        public void Render()
        {
            // A selected cell looks up "SelectChallengeCaptionBorderActive" and
            // "SelectChallengeCaptionTextBlockActive". Otherwise the base style names are used.
            string activeState = IsSelected ? "Active" : "";
            border.Style = Utils.GetStyle("SelectChallengeCaptionBorder" + activeState);
            caption.Style = Utils.GetStyle("SelectChallengeCaptionTextBlock" + activeState);
        }

        protected override void OnPointerPressed(PointerRoutedEventArgs e)
        {
            // Capturing the pointer lets the release reach this cell even if the pointer leaves
            // it, so the "PointerUp" state is restored.
            CapturePointer(e.Pointer);
            VisualStateManager.GoToState(this, "PointerDown", true);

            // Audio is skipped when sound effects are off or the learning language is "ga".
            if (DuoApp.Settings.SoundEffectsOn && DuoApp.User.LearningLanguage != "ga")
                Utils.PlaySound(audioPlayer, SelectOption.Tts);
        }

        protected override void OnPointerReleased(PointerRoutedEventArgs e)
        {
            VisualStateManager.GoToState(this, "PointerUp", true);
            ReleasePointerCapture(e.Pointer);
        }

        private int _loadedTime;
        /// <summary>
        /// Image_Loaded sets this tick count. If the image opens 300 ms after loading, its opacity
        /// is set to 1 at once. If it opens 800 ms after, it fades from 0 to 1 over 200 ms.
        /// </summary>
        private void Image_ImageOpened(object sender, RoutedEventArgs e)
        {
            Image i = (Image)sender;

            // Images loaded from cache don't need opacity animation
            if (Environment.TickCount - _loadedTime < 500)
                i.Opacity = 1;
            else
                GraphicsUtils.AnimateDouble(i, "Opacity", 0, 1, 200);
        }

        private void Image_Loaded(object sender, RoutedEventArgs e)
        {
            _loadedTime = Environment.TickCount;
        }
    }
}
