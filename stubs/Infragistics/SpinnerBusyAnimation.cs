// Stands in for the busy animation of the Infragistics controls (not served here): a spinner whose
// dots are painted with the AnimationFill brush that the app sets from its LoadingIndicatorColor setting.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Infragistics.Controls.Interactions
{
    /// <summary>
    /// A ring of dots that turns while the control is visible.
    /// </summary>
    public class SpinnerBusyAnimation : UserControl
    {
        #region Properties
        /// <summary>
        /// The brush the dots are painted with.
        /// </summary>
        public static readonly DependencyProperty AnimationFillProperty = DependencyProperty.Register(
            "AnimationFill", typeof(Brush), typeof(SpinnerBusyAnimation), new PropertyMetadata(Brushes.SteelBlue));

        public Brush AnimationFill
        {
            get { return (Brush)GetValue(AnimationFillProperty); }
            set { SetValue(AnimationFillProperty, value); }
        }
        #endregion

        private readonly RotateTransform rotation = new RotateTransform();

        public SpinnerBusyAnimation()
        {
            const int dots = 8;
            Canvas canvas = new Canvas { Width = 48, Height = 48, RenderTransform = rotation, RenderTransformOrigin = new Point(0.5, 0.5) };
            for (int i = 0; i < dots; i++)
            {
                double angle = i * 2 * Math.PI / dots;
                Ellipse dot = new Ellipse { Width = 8, Height = 8, Opacity = (i + 1) / (double)dots };
                dot.SetBinding(Shape.FillProperty, new Binding("AnimationFill") { Source = this });
                Canvas.SetLeft(dot, 20 + 18 * Math.Cos(angle));
                Canvas.SetTop(dot, 20 + 18 * Math.Sin(angle));
                canvas.Children.Add(dot);
            }
            Content = canvas;
            IsVisibleChanged += OnIsVisibleChanged;
        }

        #region Animation
        /// <summary>
        /// Turns the ring while visible and stops it when hidden.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DoubleAnimation turn = null;
            if (IsVisible)
            {
                turn = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
            }
            rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
        }
        #endregion
    }
}
