/*
 * Draws a strength meter whose fill is 25 units wide per bar. It renders once at construction with
 * the default of zero and again on every change to Bars.
 */
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Taldeno.Extensions;

namespace Taldeno.Controls
{
    public sealed partial class StrengthBar
    {
        public static readonly DependencyProperty BarsProperty =
            DependencyProperty.Register(
                "Bars",
                typeof(int),
                typeof(StrengthBar),
                new PropertyMetadata(0, OnPropertyChanged));

        public int Bars
        {
            get { return (int)GetValue(BarsProperty); }
            set { SetValue(BarsProperty, value); }
        }

        public StrengthBar()
        {
            InitializeComponent();
            Render();
        }

        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((StrengthBar)sender).Render();
        }

        public void Render()
        {
            // For example, Bars = 4 gives a fill 100 wide, and Bars = 0 empties it.
            juice.Width = Bars * 25;
        }
    }
}
