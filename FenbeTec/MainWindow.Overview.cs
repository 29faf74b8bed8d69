/*
 * Builds the launcher's home page as one Grid whose children are layered in the order they are
 * added. First comes a top-left column with the tag, optional embedded banner art, headline,
 * blurb, shortcut pills and stats strip. Next comes a bottom-left stack with the maintenance
 * notice, the main play button, its progress bar and the server chip, then a bottom-right
 * quick-action cluster, and last the server list overlay so it draws above the rest. Controls that
 * must change after the page is built are kept in MainWindow fields rather than locals.
 * BuildServerPopup must run before the overlay is appended, and MakeRoundedTemplate gives both
 * buttons a bare rounded Border, so their hover looks come from the handlers here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a Grid with no rows or columns, so each cluster is placed only by its own
        /// alignment and margins, and children added later draw over earlier ones where they
        /// overlap.
        /// </summary>
        private UIElement BuildOverviewPage()
        {
            Grid root = new Grid();
            // Top-left text column; MaxWidth 500 is what makes the headline and blurb wrap instead
            // of running across the whole page.
            StackPanel copy = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = 500,
                Margin = new Thickness(4, 6, 0, 0)
            };

            // Small ribbon above the art: a horizontal dark-red gradient, a thin border from
            // MakeRotatingWarBorderBrush and a zero-depth shadow, so the red glow spreads evenly
            // on all sides.
            Border tag = new Border
            {
                Background = new LinearGradientBrush(Hex("#9E141B"), Hex("#5A0D12"), new Point(0, 0), new Point(1, 0)),
                BorderBrush = MakeRotatingWarBorderBrush(6.5, false, 235),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8),
                Effect = new DropShadowEffect { Color = Hex("#C82028"), BlurRadius = 10, ShadowDepth = 0, Opacity = 0.55 }
            };
            // ClipToBounds keeps the animated lines inside the ribbon; they are added before the
            // text so the label draws on top of them.
            Grid tagInner = new Grid { ClipToBounds = true };
            tagInner.Children.Add(BuildAnimatedButtonLines(3, false, true));
            tagInner.Children.Add(new TextBlock
            {
                Text = L.T("⚔  SAVAŞ ÇAĞRISI • 110 CAP", "⚔  CALL TO ARMS • 110 CAP"),
                Foreground = BrushHex("#FDE68A"),
                FontSize = 10.5,
                FontWeight = FontWeights.ExtraBold,
                Margin = new Thickness(9, 3, 10, 3)
            });
            tag.Child = tagInner;
            copy.Children.Add(tag);

            // Embedded install art: shown in its own banner slot with a burning red glow,
            // animated shimmer (diagonal gloss sweep) and a slow breathing highlight.
            ImageSource installArt = LoadEmbeddedImage("zenvevex_banner.png");
            // When no image loads, the whole banner slot is skipped and the headline follows the
            // ribbon directly.
            if (installArt != null)
            {
                // Keeps the image's aspect ratio at a fixed height of 176, e.g. a 640×352 image
                // gives 640 / 352 × 176 = 320 wide; a zero width or height falls back to 320 and
                // avoids dividing by zero.
                double bannerWidth = installArt.Height > 0 && installArt.Width > 0 ? installArt.Width / installArt.Height * 176.0 : 320.0;

                // ClipToBounds is false here so the drop-shadow glow can bleed past the 176-high
                // slot instead of being cut at its edges.
                Grid bannerHost = new Grid
                {
                    Width = bannerWidth,
                    Height = 176,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 8),
                    ClipToBounds = false
                };

                // Burning red glow around the image. Breathes between two levels so it
                // visibly flickers like flame.
                DropShadowEffect glowFx = new DropShadowEffect
                {
                    Color = Hex("#C82028"), BlurRadius = 24, ShadowDepth = 0, Opacity = 0.88
                };
                // Blur runs 20 → 34 in 2.6 s and back, a 5.2 s cycle; the BlurRadius of 24 set
                // above is only seen until the animation takes over.
                glowFx.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation
                {
                    From = 20, To = 34, Duration = TimeSpan.FromSeconds(2.6),
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
                Image artImg = new Image
                {
                    Source = installArt, Width = bannerWidth, Height = 176,
                    Stretch = Stretch.Uniform,
                    Effect = glowFx
                };
                // Same 2.6 s duration, auto-reverse and easing as the glow, so the picture
                // brightens exactly as the glow widens.
                artImg.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
                {
                    From = 0.9, To = 1.0, Duration = TimeSpan.FromSeconds(2.6),
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
                bannerHost.Children.Add(artImg);

                // Shimmer overlay: a skewed gloss band sweeping left→right (one animated
                // translate per cycle), clipped to the artwork's own artwork-shaped mask so
                // the glow stops exactly where the picture stops.
                Grid shimArea = new Grid
                {
                    Width = bannerWidth, Height = 176,
                    IsHitTestVisible = false,
                    ClipToBounds = true,
                    OpacityMask = new ImageBrush(installArt) { Stretch = Stretch.Uniform }
                };
                // Start offset for the band: with bannerWidth = 320 it starts at x = −144, and at
                // 0.36 × 320 = 115.2 wide its right edge is at −28.8, just off the art's left side.
                TranslateTransform shimShift = new TranslateTransform(-bannerWidth * 0.45, 0);
                TransformGroup shimTf = new TransformGroup();
                // Skew is applied before the translate, so animating X slides the band without
                // changing its slant; the band is 220 high, taller than the 176 slot, so its
                // slanted ends are cut off by the clip.
                shimTf.Children.Add(new SkewTransform(-20, 0));
                shimTf.Children.Add(shimShift);
                Border shimmer = new Border
                {
                    Width = bannerWidth * 0.36, Height = 220,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    RenderTransform = shimTf,
                    IsHitTestVisible = false,
                    Background = new LinearGradientBrush(new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(0, 255, 247, 214), 0.0),
                        new GradientStop(Color.FromArgb(130, 255, 247, 214), 0.32),
                        new GradientStop(Color.FromArgb(215, 255, 255, 255), 0.5),
                        new GradientStop(Color.FromArgb(130, 255, 247, 214), 0.68),
                        new GradientStop(Color.FromArgb(0, 255, 247, 214), 1.0)
                    }, new Point(0, 0), new Point(1, 0))
                };
                // One cycle lasts 2.8 s: the band eases from −0.45 × bannerWidth to 1.15 ×
                // bannerWidth in 1.15 s (−144 to 368 when bannerWidth = 320), then stays past the
                // right edge until 2.8 s and jumps back to its start when the cycle repeats.
                DoubleAnimationUsingKeyFrames shimAnim = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
                shimAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-bannerWidth * 0.45, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                shimAnim.KeyFrames.Add(new SplineDoubleKeyFrame(bannerWidth * 1.15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.15)), new KeySpline(0.25, 0.1, 0.25, 1)));
                shimAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(bannerWidth * 1.15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.8))));
                shimShift.BeginAnimation(TranslateTransform.XProperty, shimAnim);
                shimArea.Children.Add(shimmer);

                // Added after the image, so the gloss draws over the picture; the ImageBrush
                // opacity mask limits it to the art's opaque pixels.
                bannerHost.Children.Add(shimArea);

                copy.Children.Add(bannerHost);
            }

            // Headline and blurb are plain wrapping TextBlocks; their drop shadows keep the text
            // readable over whatever background the page sits on.
            copy.Children.Add(new TextBlock
            {
                Text = L.T("Kılıcını Kuşan, Efsaneni Yaz", "Draw Your Blade, Forge Your Legend"),
                Foreground = Brushes.White,
                FontSize = 28,
                FontWeight = FontWeights.Black,
                TextWrapping = TextWrapping.Wrap,
                Effect = new DropShadowEffect { Color = Hex("#7A1015"), BlurRadius = 18, ShadowDepth = 2, Opacity = 0.9 }
            });
            copy.Children.Add(new TextBlock
            {
                Text = L.T(
                    "UX Road’un 110 Cap cephesinde kervan savaşları, kale kuşatmaları ve eşsiz baş düşmanlar seni bekliyor. Kuşan, loncanı topla ve savaş meydanına hükmet.",
                    "Caravan clashes, fortress sieges, and fierce uniques await in the 110 Cap realm of UX Road. Gear up, rally your guild, and rule the battlefield."),
                Foreground = BrushHex("#E2E8F0"),
                FontSize = 13.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 14),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 1 }
            });

            // Launcher-page shortcut pills.
            WrapPanel warActions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
            };
            // Each pill gets a parameterless delegate that calls SwitchCenterPage with a fixed
            // page number: 4 for the settings pill and 1 for patch notes.
            warActions.Children.Add(MakeWarPillButton(L.T("⚙ Oyun Ayarları", "⚙ Game Settings"), delegate()
            {
                SwitchCenterPage(4);
            }));
            warActions.Children.Add(MakeWarPillButton(L.T("📜 Yama Notları", "📜 Patch Notes"), delegate()
            {
                SwitchCenterPage(1);
            }));
            copy.Children.Add(warActions);

            // The stats strip closes the text column, below the pills.
            copy.Children.Add(BuildWarStatsStrip());

            root.Children.Add(copy);

            // FINAL CTA stack (bottom-left of the panel)
            StackPanel actionStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            // Starts collapsed, so it takes no layout space; because actionStack is
            // bottom-aligned, showing it makes the stack grow upward and the play button keeps its
            // place at the bottom.
            _maintenanceBanner = new Border
            {
                Background = BrushHex("#D91A1115"),
                BorderBrush = BrushHex("#C82028"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 7, 14, 7),
                Margin = new Thickness(0, 0, 0, 10),
                MaxWidth = 430,
                Visibility = Visibility.Collapsed
            };
            StackPanel bannerStack = new StackPanel { Orientation = Orientation.Horizontal };
            bannerStack.Children.Add(new TextBlock
            {
                Text = "⚠",
                Foreground = BrushHex("#F59E0B"),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Kept in a field so its text can be replaced later; MaxWidth 380 leaves room for the
            // warning glyph and padding inside the banner's 430 limit.
            _maintenanceBannerLbl = new TextBlock
            {
                Text = L.T(
                    "Sunucu şu anda kısa bir bakım çalışmasındadır. Açıldığında Oyna aktif olacaktır.",
                    "The server is under short maintenance. Play unlocks as soon as it is back."),
                Foreground = BrushHex("#FDE68A"),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380
            };
            bannerStack.Children.Add(_maintenanceBannerLbl);
            _maintenanceBanner.Child = bannerStack;
            actionStack.Children.Add(_maintenanceBanner);

            // ------------------------------------------------------------------
            // FINAL CTA. Bright war-red gradient, strong red glow, hover scale,
            // rounded corners, with a progress fill layer behind the label.
            // ------------------------------------------------------------------
            ScaleTransform playBtnScale = new ScaleTransform(1, 1);
            // Fixed 290×64 size; the render origin at the centre makes the hover scale grow
            // evenly, since 290 × 1.024 ≈ 297 adds about 3.5 px on each side, and a render
            // transform does not move neighbouring controls.
            _playBtn = new Button
            {
                Width = 290,
                Height = 64,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new LinearGradientBrush(Hex("#C82028"), Hex("#8A141C"), new Point(0, 0), new Point(1, 1)),
                BorderBrush = MakeRotatingWarBorderBrush(5.5, false, 255),
                BorderThickness = new Thickness(2.2),
                Cursor = Cursors.Hand,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = playBtnScale,
                Effect = new DropShadowEffect { Color = Hex("#C82028"), BlurRadius = 22, ShadowDepth = 2, Opacity = 0.5 }
            };

            // Inner layer stack slightly smaller than the button (286×56) so it sits inside the
            // 2.2 px border; the children, back to front, are animated lines, progress fill, hover
            // sheen and label row.
            Grid playWrap = new Grid { Width = 286, Height = 56, ClipToBounds = true };
            playWrap.SizeChanged += delegate(object s, SizeChangedEventArgs e)
            {
                // The rounded clip is rebuilt at the new size each time the grid is resized;
                // zero-sized updates are skipped, so the clip is never set to an empty rectangle.
                if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
                {
                    playWrap.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 12, 12);
                }
            };
            playWrap.Children.Add(BuildAnimatedButtonLines(12, true, false));

            // Progress fill behind the text, clipped to the rounded button.
            _playBtnFill = new Border
            {
                Width = 0,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(12, 8, 8, 12),
                Background = new LinearGradientBrush(Hex("#E5A93B"), Hex("#F6D588"), new Point(0, 0), new Point(1, 0)),
                IsHitTestVisible = false
            };
            // The fill is left-aligned and starts at Width 0, so nothing shows until its width is
            // raised, and it then grows from the left under the label; its left corner radius of
            // 12 matches the rounded clip.
            playWrap.Children.Add(_playBtnFill);

            // Hover only sheen sweep: a soft translucent band starting off the
            // LEFT edge crossing the entire button to the right once per hover (560 ms).
            // It is driven by mouse-hover, so it can never restart while the button
            // is merely pressed/focused or when another control takes focus.
            TranslateTransform hoverSheenMove = new TranslateTransform(-110, 0);
            // Skew is applied before the translate, as in the banner shimmer; at X = −110 the
            // 76-wide band spans −110 to −34, fully left of the visible area.
            TransformGroup sheenTf = new TransformGroup();
            sheenTf.Children.Add(new SkewTransform(-22, 0));
            sheenTf.Children.Add(hoverSheenMove);
            Border hoverSheen = new Border
            {
                Width = 76,
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = sheenTf,
                IsHitTestVisible = false,
                Opacity = 0,
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0, 255, 245, 210), 0.0),
                    new GradientStop(Color.FromArgb(95, 255, 245, 210), 0.5),
                    new GradientStop(Color.FromArgb(0, 255, 245, 210), 1.0)
                }, new Point(0, 0), new Point(1, 0))
            };
            // Sits above the fill and below the label, so the sweep crosses the progress colour
            // but never covers the text.
            playWrap.Children.Add(hoverSheen);

            // Centred row holding the glyph and label inside the layered grid.
            StackPanel playContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Right-pointing filled triangle
            TranslateTransform playTriShift = new TranslateTransform(0, 0);
            // 14×16 triangle with its own TranslateTransform, which the hover handler nudges right
            // without affecting the label.
            _playTri = new Polygon
            {
                Points = new PointCollection(new Point[] { new Point(0, 0), new Point(14, 8), new Point(0, 16) }),
                Fill = Brushes.White,
                Margin = new Thickness(0, 1, 11, 0),
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = playTriShift
            };

            // Download arrow glyph (initially hidden)
            _updateDownloadPath = new Path
            {
                Data = Geometry.Parse("M 7,1 L 7,10 M 3,7 L 7,11 L 11,7 M 2,13 L 12,13"),
                Stroke = Brushes.White,
                StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 14,
                Height = 14,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };

            _playBtnText = new TextBlock
            {
                Text = L.T("SAVAŞA GİR", "ENTER BATTLE"),
                Foreground = Brushes.White,
                FontSize = 20,
                FontWeight = FontWeights.Black,
                VerticalAlignment = VerticalAlignment.Center
            };

            playContent.Children.Add(_playTri);
            // The download glyph sits between the triangle and the label, collapsed at first;
            // switching Visibility between the two glyphs changes the icon without rebuilding the
            // row.
            playContent.Children.Add(_updateDownloadPath);
            playContent.Children.Add(_playBtnText);
            playWrap.Children.Add(playContent);

            _playBtn.Content = playWrap;
            // Replaces the default button chrome with MakeRoundedTemplate's plain Border, so
            // Background changes made in the handlers show directly.
            _playBtn.Template = MakeRoundedTemplate(14, true);

            // Hover animation: 2.4% scale
            _playBtn.MouseEnter += delegate(object s, System.Windows.Input.MouseEventArgs e)
            {
                // Scale goes to 1.024 and the triangle shifts 3.5 px right over 180 ms; an
                // animation with only a To value starts from the current animated value, so
                // entering mid-settle continues smoothly.
                QuadraticEase snap = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                playBtnScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.024, TimeSpan.FromMilliseconds(180)) { EasingFunction = snap });
                playBtnScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.024, TimeSpan.FromMilliseconds(180)) { EasingFunction = snap });
                playTriShift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(3.5, TimeSpan.FromMilliseconds(180)) { EasingFunction = snap });

                // The sheen is shown, then swept from −110 to 350 in 560 ms; 350 is past the 286
                // px width, so each sweep leaves the right edge.
                hoverSheen.Opacity = 1;
                hoverSheenMove.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-110, 350, TimeSpan.FromMilliseconds(560)) { EasingFunction = snap });

                // The brighter hover gradient is applied only when no update is pending, no patch
                // work is running and no install is needed, so those states keep their own
                // background.
                if (!_hasPendingUpdate && !_isPatchBusy && !_needsInstall)
                {
                    _playBtn.Background = new LinearGradientBrush(Hex("#DF2B34"), Hex("#A01922"), new Point(0, 0), new Point(1, 1));
                }
            };
            _playBtn.MouseLeave += delegate(object s, System.Windows.Input.MouseEventArgs e)
            {
                // Bounce back to 1.0 with graceful settle.
                QuadraticEase settle = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                // Each hover animation is restarted toward its resting value over the same 180 ms,
                // starting from wherever the hover animation had reached.
                playBtnScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(180)) { EasingFunction = settle });
                playBtnScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(180)) { EasingFunction = settle });
                playTriShift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)) { EasingFunction = settle });

                // Freeze the sheen where it is and fade it out (no snap, no restart).
                hoverSheen.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));

                // The hover background is not reverted in this handler; RefreshPrimaryCtaState is
                // called instead to set the button's look.
                RefreshPrimaryCtaState();
            };

            _playBtn.Click += delegate(object s, RoutedEventArgs e)
            {
                // The click holds no logic of its own; all play, update and install handling goes
                // through OnPrimaryHubActionClick.
                OnPrimaryHubActionClick();
            };
            actionStack.Children.Add(_playBtn);

            // Thin 0–100 bar matching the button's 290 width; it starts collapsed, so it takes no
            // space under the button until shown.
            _hubPlayProgBar = new ProgressBar
            {
                Width = 290,
                Height = 6,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Margin = new Thickness(0, 6, 0, 0),
                Background = BrushHex("#141620"),
                Foreground = BrushHex("#E2B76B"),
                BorderThickness = new Thickness(0),
                Visibility = Visibility.Collapsed
            };
            actionStack.Children.Add(_hubPlayProgBar);

            // Build the hidden popup before the server chip and the layout below
            // reference _serverListPopup.
            BuildServerPopup();
            // The semi-transparent dark background and gold border follow the page palette; its
            // Padding reaches the content only because MakeRoundedTemplate template-binds Padding.
            _serverChipBtn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                Height = 32,
                Padding = new Thickness(11, 2, 11, 2),
                Background = new SolidColorBrush(Color.FromArgb(215, 18, 14, 16)),
                BorderBrush = BrushHex("#8A6B36"),
                BorderThickness = new Thickness(1.5),
                Cursor = Cursors.Hand,
                ToolTip = L.T("Bölgesel sunucu seçimi (konumuna göre)", "Regional server selection (by your location)")
            };
            StackPanel serverDockContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // 10×10 diamond status marker, kept in a field so its fill can change along with the
            // status text.
            _statusDiamond = new Path
            {
                Data = Geometry.Parse("M 5,0 L 10,5 L 5,10 L 0,5 Z"),
                Fill = BrushHex("#22C55E"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            _statusSubLbl = new TextBlock
            {
                Text = L.T("Sunucu aranıyor...", "Finding server..."),
                Foreground = BrushHex("#F4F4F5"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The flag host and badge start empty and are kept in fields, so the chip can be
            // filled in after a server is chosen or detected.
            _serverFlagHost = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            _serverChipBadgeLbl = new TextBlock
            {
                Text = "",
                Foreground = BrushHex("#FDE68A"),
                FontSize = 10,
                FontWeight = FontWeights.ExtraBold,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            serverDockContent.Children.Add(_statusDiamond);
            serverDockContent.Children.Add(_statusSubLbl);
            serverDockContent.Children.Add(_serverFlagHost);
            serverDockContent.Children.Add(_serverChipBadgeLbl);
            // Upward caret suggests the list opens from the chip.
            serverDockContent.Children.Add(new TextBlock
            {
                Text = "▴",
                Foreground = BrushHex("#E2B76B"),
                FontSize = 12,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            _serverChipBtn.Content = serverDockContent;
            _serverChipBtn.Template = MakeRoundedTemplate(8, false);
            // The template has no triggers of its own, so the hover highlight is done by swapping
            // the border brush on enter and leave.
            _serverChipBtn.MouseEnter += delegate(object s, System.Windows.Input.MouseEventArgs e) { _serverChipBtn.BorderBrush = BrushHex("#F1CC7E"); };
            _serverChipBtn.MouseLeave += delegate(object s, System.Windows.Input.MouseEventArgs e) { _serverChipBtn.BorderBrush = BrushHex("#8A6B36"); };
            _serverChipBtn.Click += delegate(object s, RoutedEventArgs e)
            {
                // The overlay is an ordinary child of the root toggled through Visibility, not a
                // Popup window; a click when it is visible just collapses it.
                bool isOpen = _serverListPopup.Visibility == Visibility.Visible;
                if (!isOpen)
                {
                    // On open, the list is rebuilt before it becomes visible and region detection
                    // starts after, so each open shows fresh items.
                    RebuildServerListItems();
                    _serverListPopup.Visibility = Visibility.Visible;
                    StartRegionDetectionAsync();
                }
                else
                {
                    _serverListPopup.Visibility = Visibility.Collapsed;
                }
            };
            actionStack.Children.Add(_serverChipBtn);

            root.Children.Add(actionStack);

            // BOTTOM-RIGHT QUICK ACTIONS
            StackPanel quickActionsCluster = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Video & Audio utility pill
            Border vAndAPill = BuildVideoAudioPill(false);
            // Right alignment and a 10 px bottom gap place the pill above the quick-actions panel
            // inside the bottom-right cluster.
            vAndAPill.HorizontalAlignment = HorizontalAlignment.Right;
            vAndAPill.Margin = new Thickness(0, 0, 0, 10);
            quickActionsCluster.Children.Add(vAndAPill);

            quickActionsCluster.Children.Add(BuildQuickActionsPanel());
            root.Children.Add(quickActionsCluster);

            // Server popup overlays everything (LAST child = top of z-order) so it floats
            // above the CTA + quick-action cluster it would otherwise sit under/behind.
            root.Children.Add(_serverListPopup);

            // All parts are attached at this point; the returned Grid is not yet in the visual
            // tree, so sizes and SizeChanged only come once the caller inserts it.
            return root;
        }

        /// <summary>
        /// Builds a one-level template, a Border holding a centred ContentPresenter; only the
        /// corner radius is fixed, and the other visual values come from the templated button.
        /// </summary>
        private ControlTemplate MakeRoundedTemplate(double radius, bool bindBorderThickness)
        {
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            // Template bindings pass the button's Background, BorderBrush and BorderThickness
            // through, so later changes to those properties on the button show at once.
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            // Corner radius is a constant, so each button keeps the radius it was built with (14
            // for play, 8 for the chip).
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            // Padding is bound on the Border, so it insets the ContentPresenter; a button with no
            // padding set uses the default.
            borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            FrameworkElementFactory presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            // Content is always centred, so the button's HorizontalContentAlignment and
            // VerticalContentAlignment have no effect with this template.
            presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            // With no triggers in the template, pressed, focused and disabled states get no
            // automatic visual change.
            template.VisualTree = borderFactory;
            return template;
        }
    }
}
