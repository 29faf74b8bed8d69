/*
 * Builds the launcher window's whole visual tree in code and attaches it as the window content.
 * The tree is a two-border frame around one clipping grid, with layers stacked bottom to top: the
 * background media host, a dim backdrop, the auth and hub screens, the frame ornaments, the chat
 * layer, the window buttons with the language flags, and the toast. The media host holds a cover
 * image, a looping video, a blurred back image and a zoom-and-pan slide image for the showcase
 * carousel, two gradient shades and an ember canvas. Video playback respects the muted, volume and
 * game-running fields, and the carousel starts once the video opens.
 */
using System;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        private void BuildWindow()
        {
            Title = "UX Road";
            ApplyWindowSizeForScreen();
            // With no system title bar and no resize, the window has no native caption buttons, so
            // the custom chrome buttons built below are the only minimize, tray and close
            // controls.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Background = BrushHex("#08090D");
            // The first embedded name is tried, then the second; if neither loads, the window
            // keeps its default icon.
            ImageSource appIcon = LoadEmbeddedImage("ur_logo.png") ?? LoadEmbeddedImage("logo.png");
            if (appIcon != null) Icon = appIcon;

            var shell = new Border { BorderBrush = MakeRotatingWarBorderBrush(7.5, false, 255), BorderThickness = new Thickness(2.5), Background = BrushHex("#08090D") };
            var outerGlow = new Border { BorderBrush = MakeRotatingWarBorderBrush(11, true, 175), BorderThickness = new Thickness(1.2) };
            shell.Child = outerGlow;

            var root = new Grid { ClipToBounds = true };
            outerGlow.Child = root;
            _rootGrid = root;

            // The 364-pixel left margin leaves the left strip free of video, so the media layers
            // cover only the area to its right.
            _videoHost = new Grid { ClipToBounds = true, Background = BrushHex("#08090D"), Margin = new Thickness(364, 0, 0, 0) };
            ImageSource coverImg = LoadEmbeddedImage("uxroad_hero.jpg") ?? LoadEmbeddedImage("hero_01.jpg");
            if (coverImg != null)
            {
                // Added before the video, so the cover image lies underneath it and shows wherever
                // the video has not drawn a frame.
                _videoHost.Children.Add(new Image
                {
                    Source = coverImg,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Opacity = 0.85,
                    IsHitTestVisible = false
                });
            }
            _video = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Stop,
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Opacity = 1,
                IsMuted = _videoMuted || _gameRunning,
                Volume = Math.Max(0, Math.Min(1, _videoVolume / 100.0))
            };
            _video.MediaOpened += (s, e) =>
            {
                try
                {
                    _video.Opacity = 1;
                    // While a game is running the video is opened but not played, and the carousel
                    // still starts.
                    if (!_gameRunning) _video.Play();
                    StartShowcaseCarousel();
                }
                catch
                {
                }
            };
            _video.MediaEnded += (s, e) =>
            {
                try
                {
                    // Rewinding to zero and playing again on each end makes the video loop with no
                    // playlist.
                    _video.Position = TimeSpan.Zero;
                    _video.Play();
                }
                catch
                {
                }
            };
            _video.MediaFailed += (s, e) =>
            {
                try
                {
                    // Each failure schedules one retry from the start after 600 ms; the timer
                    // stops itself on its first tick, so it never repeats on its own.
                    var retry = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                    retry.Tick += (rs, re) =>
                    {
                        retry.Stop();
                        try
                        {
                            // The retry is skipped if the source was cleared during the 600 ms
                            // wait.
                            if (_video != null && _video.Source != null)
                            {
                                _video.Position = TimeSpan.Zero;
                                _video.Play();
                            }
                        }
                        catch
                        {
                        }
                    };
                    retry.Start();
                }
                catch
                {
                }
            };
            _videoHost.Children.Add(_video);

            _showcaseSlideZoom = new ScaleTransform(1, 1);
            _showcaseSlidePan = new TranslateTransform(0, 0);
            _showcaseBackImg = new Image
            {
                Stretch = Stretch.UniformToFill,
                Opacity = 0,
                IsHitTestVisible = false,
                Effect = new BlurEffect { Radius = 34 }
            };
            // The blurred back image and the slide image are added after the video, so once they
            // are faded in they cover it; both start fully transparent.
            _videoHost.Children.Add(_showcaseBackImg);
            // Zoom comes before pan in the group, so the pan offset is applied in screen pixels
            // and is not scaled by the zoom, and the center origin makes the zoom grow from the
            // middle of the image.
            var slideXform = new TransformGroup();
            slideXform.Children.Add(_showcaseSlideZoom);
            slideXform.Children.Add(_showcaseSlidePan);
            _showcaseSlideImg = new Image
            {
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = slideXform,
                Opacity = 0,
                IsHitTestVisible = false
            };
            _videoHost.Children.Add(_showcaseSlideImg);
            InitShowcaseSlides();

            // Horizontal shade that is darkest at the left edge (alpha 110) and almost clear at
            // the right (alpha 14).
            _videoHost.Children.Add(new Grid
            {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush(
                    Color.FromArgb(110, 7, 8, 12), Color.FromArgb(14, 14, 9, 12),
                    new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5))
            });
            // Bottom band 190 pixels high that fades from clear to alpha 182 toward the lower
            // edge.
            _videoHost.Children.Add(new Grid
            {
                Height = 190,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                IsHitTestVisible = false,
                Background = new LinearGradientBrush(
                    Color.FromArgb(0, 8, 9, 13), Color.FromArgb(182, 8, 7, 10),
                    new System.Windows.Point(0.5, 0), new System.Windows.Point(0.5, 1))
            });

            _emberCanvas = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            InitBattleEmbers();
            _videoHost.Children.Add(_emberCanvas);

            root.Children.Add(_videoHost);

            // The dim backdrop starts collapsed and sits above all media but below the screens, so
            // when it is shown it darkens the background without covering any controls.
            _dimBackdrop = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(198, 9, 10, 15)),
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(_dimBackdrop);

            // Both screens must be built here, before the language row below binds to the auth
            // screen's visibility.
            BuildAuthScreen();
            BuildHubScreen();
            root.Children.Add(_authScreen);
            root.Children.Add(_hubScreen);
            root.Children.Add(BuildWarFrameOrnaments());
            BuildChatWindow();
            root.Children.Add(_chatLayer);

            var topBar = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 12, 0)
            };
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var btnMin = MakeChromeBtn("─", (s, e) => WindowState = WindowState.Minimized);
            btnMin.ToolTip = L.T("Simge durumuna küçült", "Minimize");
            var btnTray = MakeChromeBtn("▾", (s, e) =>
            {
                // Taskbar presence is dropped before hiding so that the window leaves no taskbar
                // entry, and the video is paused while nothing is visible; the tray icon is shown
                // only if one was created.
                ShowInTaskbar = false;
                Hide();
                PauseVideoForHide();
                if (_trayIcon != null) _trayIcon.Visible = true;
            });
            btnTray.ToolTip = L.T("Sistem tepsisine gizle", "Hide to tray");
            var btnClose = MakeChromeBtn("✕", (s, e) => Close());
            btnClose.ToolTip = L.T("Kapat", "Close");
            btnClose.MouseEnter += (s, e) => btnClose.Background = BrushHex("#B91C1C");
            // Leaving the close button resets it to a fixed dark semi-transparent fill rather than
            // to any earlier brush.
            btnClose.MouseLeave += (s, e) => btnClose.Background = new SolidColorBrush(Color.FromArgb(165, 22, 23, 28));
            // Buttons are added tray, minimize, close, so the close button sits at the far right.
            row.Children.Add(btnTray);
            row.Children.Add(btnMin);
            row.Children.Add(btnClose);
            topBar.Children.Add(row);
            var langRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // The flag row copies the auth screen's Visibility, so the language choice appears
            // only while the login screen is shown.
            langRow.SetBinding(System.Windows.UIElement.VisibilityProperty, new Binding("Visibility") { Source = _authScreen });
            _authLangTrBtn = MakeFlagButton(true, () => OnLanguageSelected(true));
            _authLangEnBtn = MakeFlagButton(false, () => OnLanguageSelected(false));
            _authLangEnBtn.Margin = new Thickness(6, 0, 0, 0);
            langRow.Children.Add(_authLangTrBtn);
            langRow.Children.Add(_authLangEnBtn);
            topBar.Children.Add(langRow);
            root.Children.Add(topBar);

            _toastBorder = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 74, 0, 0),
                Padding = new Thickness(18, 9, 18, 9),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(245, 14, 15, 22)),
                BorderBrush = MakeRotatingWarBorderBrush(6, false, 235),
                BorderThickness = new Thickness(1.3),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 20, ShadowDepth = 4 }
            };
            _toastLbl = new TextBlock { Text = "", Foreground = BrushHex("#F8E2A6"), FontSize = 12.5, FontWeight = FontWeights.SemiBold };
            _toastBorder.Child = _toastLbl;
            root.Children.Add(_toastBorder);

            // The finished tree is set as the window content only at the end, once all layers and
            // named fields have been assigned.
            Content = shell;
        }
    }
}
