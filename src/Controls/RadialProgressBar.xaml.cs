using System;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;

namespace Taldeno.Controls
{
    public sealed partial class RadialProgressBar
    {
        public static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register(
                "Angle",
                typeof(double),
                typeof(RadialProgressBar),
                new PropertyMetadata(0d, OnPropertyChanged));

        /// <summary>
        /// How far the arc goes round, in degrees clockwise from the top; 360 is a full ring.
        /// </summary>
        public double Angle
        {
            get { return (double)GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value); }
        }

        public RadialProgressBar()
        {
            InitializeComponent();
            Render();
        }

        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((RadialProgressBar)sender).Render();
        }

        /// <summary>
        /// The arc is a fan from the centre, with a point on the rim every 5 degrees up to Angle.
        /// </summary>
        public void Render()
        {
            var radius = Math.Min(ActualWidth, ActualHeight) / 2;
            var points = new PointCollection { new Point(radius, radius) };
            for (var degrees = 0d; degrees < Angle + 5; degrees += 5)
            {
                var radians = Math.Min(degrees, Angle) * Math.PI / 180;
                points.Add(new Point(radius + radius * Math.Sin(radians), radius - radius * Math.Cos(radians)));
            }
            arc.Points = points;
        }
    }
}
