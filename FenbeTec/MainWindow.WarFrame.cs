/*
 * Builds and animates a decorative battle-themed overlay for the main window.
 * BuildWarFrameOrnaments returns a grid of edge bars, side bars and corner ornaments whose
 * gradients scroll through endless animations. InitBattleEmbers fills _emberCanvas with 46 ember
 * ellipses and keeps a matching EmberParticle for each in _embers. Each UpdateBattleEmbers call
 * moves those particles one step, wraps them around the canvas and pulses the play button's shadow
 * through _warPulsePhase. The embers move only after InitBattleEmbers has filled the list, but the
 * pulse advances on every call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.IO.Compression;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        UIElement BuildWarFrameOrnaments()
        {
            // Turning off hit testing lets clicks pass through the overlay to the controls beneath
            // it.
            var root = new Grid { IsHitTestVisible = false };
            var topSweep = new TranslateTransform(-1, 0);
            var topSweepBrush = new LinearGradientBrush(new GradientStopCollection() {
                new GradientStop(Color.FromArgb(0, 200, 32, 40), 0.00),
                new GradientStop(Color.FromArgb(220, 200, 32, 40), 0.25),
                new GradientStop(Hex("#F6D889"), 0.50),
                new GradientStop(Color.FromArgb(220, 200, 32, 40), 0.75),
                new GradientStop(Color.FromArgb(0, 200, 32, 40), 1.00)
            }, new Point(0, 0.5), new Point(1, 0.5)) { RelativeTransform = topSweep };
            // RelativeTransform works in brush-relative units, so moving X from -1 to 1 slides the
            // gradient one full width past the bar each way; outside the gradient, the transparent
            // end stops pad the bar, so it stays dark between sweeps.
            topSweep.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-1, 1, TimeSpan.FromSeconds(4.2)) { RepeatBehavior = RepeatBehavior.Forever });
            root.Children.Add(new Border { Height = 3, VerticalAlignment = VerticalAlignment.Top, Background = topSweepBrush });

            var drift = new TranslateTransform(1, 0);
            var driftBrush = new LinearGradientBrush(new GradientStopCollection() {
                new GradientStop(Color.FromArgb(0, 226, 183, 107), 0.00),
                new GradientStop(Color.FromArgb(215, 241, 204, 126), 0.50),
                new GradientStop(Color.FromArgb(0, 200, 32, 40), 1.00)
            }, new Point(0, 0.5), new Point(1, 0.5)) { RelativeTransform = drift };
            // Runs from 1 to -1, so the bottom bar sweeps right-to-left, opposite to the top bar.
            drift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(1, -1, TimeSpan.FromSeconds(5.0)) { RepeatBehavior = RepeatBehavior.Forever });
            root.Children.Add(new Border { Height = 2, VerticalAlignment = VerticalAlignment.Bottom, Background = driftBrush });

            // Vertical gradient shared by both side bars, brightest at their middle.
            var sideBrush = new LinearGradientBrush(new GradientStopCollection() {
                new GradientStop(Color.FromArgb(0, 241, 204, 126), 0.00),
                new GradientStop(Color.FromArgb(210, 241, 204, 126), 0.50),
                new GradientStop(Color.FromArgb(0, 200, 32, 40), 1.00)
            }, new Point(0, 0), new Point(0, 1));
            root.Children.Add(new Border { Width = 4, Height = 44, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(0, 2, 2, 0), Background = sideBrush });
            root.Children.Add(new Border { Width = 4, Height = 44, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(2, 0, 0, 2), Background = sideBrush });

            // Each entry draws three nested L-shaped strokes, ordered top-left, top-right,
            // bottom-left, bottom-right to match hAligns and vAligns by index.
            string[] corners = new string[] {
                "M 0,32 L 0,0 L 32,0 M 5,25 L 5,5 L 25,5 M 11,18 L 11,11 L 18,11",
                "M 2,0 L 34,0 L 34,32 M 9,5 L 29,5 L 29,25 M 16,11 L 23,11 L 23,18",
                "M 0,2 L 0,34 L 32,34 M 5,9 L 5,29 L 25,29 M 11,16 L 11,23 L 18,23",
                "M 34,2 L 34,34 L 2,34 M 29,9 L 29,29 L 9,29 M 23,16 L 23,23 L 16,23"
            };
            HorizontalAlignment[] hAligns = new HorizontalAlignment[4] { HorizontalAlignment.Left, HorizontalAlignment.Right, HorizontalAlignment.Left, HorizontalAlignment.Right };
            VerticalAlignment[] vAligns = new VerticalAlignment[4] { VerticalAlignment.Top, VerticalAlignment.Top, VerticalAlignment.Bottom, VerticalAlignment.Bottom };
            for (int i = 0; i < 4; i++)
            {
                var grid = new Grid { Width = 34, Height = 34, HorizontalAlignment = hAligns[i], VerticalAlignment = vAligns[i], Margin = new Thickness(3) };
                grid.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(corners[i]),
                    Stroke = new LinearGradientBrush(Hex("#F6D889"), Hex("#A82028"), new Point(0, 0), new Point(1, 1)),
                    StrokeThickness = 1.9,
                    Effect = new DropShadowEffect { Color = Hex("#C82028"), BlurRadius = 10, ShadowDepth = 0, Opacity = 0.72 }
                });
                // Even i puts the dot on the left and i < 2 puts it on top, so each dot sits in
                // its own ornament's corner, inset by 10.
                grid.Children.Add(new System.Windows.Shapes.Ellipse { Width = 5.5, Height = 5.5, Fill = BrushHex("#F6D889"), Stroke = BrushHex("#C82028"), StrokeThickness = 1, HorizontalAlignment = i % 2 == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right, VerticalAlignment = i < 2 ? VerticalAlignment.Top : VerticalAlignment.Bottom, Margin = new Thickness(10) });
                root.Children.Add(grid);
            }
            return root;
        }

        void InitBattleEmbers()
        {
            if (_emberCanvas == null) return;
            _emberCanvas.Children.Clear(); _embers.Clear();
            // The fixed seed gives the same layout and speeds on every call.
            var rng = new Random(0x5558);
            for (int i = 0; i < 46; i++)
            {
                // kind cycles 0 to 5: kinds 0 and 3 are red, kind 5 is grey, and the rest are
                // amber. Sizes follow from i, so i=7 (kind 1) is 3 px and i=5 (kind 5) is 2.6 px.
                // Opacity runs from 0.22 to 0.74, and only non-grey embers with i divisible by 3
                // glow.
                int kind = i % 6;
                var color = kind == 0 || kind == 3 ? Hex("#F87171") : (kind == 5 ? Hex("#9CA3AF") : Hex("#FBBF24"));
                double size = kind == 5 ? 1.6 + (i % 2) : (2.0 + (i % 3));
                var dot = new Ellipse { Width = size, Height = size, Fill = new SolidColorBrush(color), Opacity = 0.22 + ((i % 5) * 0.13), Effect = (i % 3 == 0 && kind != 5) ? new DropShadowEffect { Color = color, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.9 } : null };
                // Negative Vy makes embers rise: grey ones by 0.45–0.85 per step and others by
                // 0.45–1.6. Starting positions are fixed pixel ranges that do not depend on the
                // canvas size.
                var ember = new EmberParticle { Shape = dot, X = rng.Next(10, 1000), Y = rng.Next(30, 760), Vx = 0.22 + rng.NextDouble() * 0.55, Vy = -(0.45 + rng.NextDouble() * (kind == 5 ? 0.4 : 1.15)), Phase = rng.NextDouble() * 6.28 };
                Canvas.SetLeft(dot, ember.X); Canvas.SetTop(dot, ember.Y); _emberCanvas.Children.Add(dot); _embers.Add(ember);
            }
        }

        void UpdateBattleEmbers()
        {
            if (_emberCanvas != null && _embers.Count > 0 && _emberCanvas.IsVisible)
            {
                // ActualWidth and ActualHeight are 0 before layout, so sizes of 50 or less fall
                // back to 960×760.
                double w = _emberCanvas.ActualWidth > 50 ? _emberCanvas.ActualWidth : 960.0;
                double h = _emberCanvas.ActualHeight > 50 ? _emberCanvas.ActualHeight : 760.0;
                for (int i = 0; i < _embers.Count; i++)
                {
                    var ember = _embers[i];
                    // The sine term sways X by up to ±0.25 on each step.
                    ember.Phase += 0.08; ember.X += ember.Vx + Math.Sin(ember.Phase) * 0.25; ember.Y += ember.Vy;
                    // An ember that rises past the top respawns below the bottom with a scrambled
                    // X. For example, X=500 and w=960 gives (685+90) % 960 = 775.
                    if (ember.Y < -10) { ember.Y = h + 6; ember.X = (ember.X * 1.37 + 90) % w; }
                    if (ember.X > w + 10) ember.X = 4;
                    Canvas.SetLeft(ember.Shape, ember.X); Canvas.SetTop(ember.Shape, ember.Y);
                }
            }
            // The phase advances even when the embers are hidden, so the pulse keeps going.
            _warPulsePhase += 0.09;
            // A frozen effect cannot be changed, so it is skipped. The blur swings between 11 and
            // 29 and the opacity between 0.25 and 0.65.
            if (_playBtn != null && _playBtn.IsEnabled && _playBtn.Effect is DropShadowEffect shadow && !shadow.IsFrozen)
            {
                shadow.BlurRadius = 20 + Math.Sin(_warPulsePhase) * 9;
                shadow.Opacity = 0.45 + Math.Sin(_warPulsePhase) * 0.20;
            }
        }
    }
}
