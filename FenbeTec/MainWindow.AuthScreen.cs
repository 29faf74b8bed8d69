/*
 * Builds the launcher's sign-in screen in code and stores the finished tree in _authScreen. The
 * screen is a two-column grid: a fixed-width left panel and a right area that takes the remaining
 * width. The left panel holds a header with two tabs, a middle area where the sign-in form and the
 * QR panel share one cell, and a footer with patch progress, a note label, the register button and
 * the version text. The right area holds the clickable version badge, the banner and welcome text,
 * the video pill and the first-run install button. Elements that other methods update or read
 * later are kept in fields. _localVersion and _needsInstall are read once, while the elements are
 * created.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using CornerRadius = System.Windows.CornerRadius;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Size = System.Windows.Size;
using Thickness = System.Windows.Thickness;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Creates every element in one pass and wires its handlers; nothing is shown here, since
        /// the result is only stored in _authScreen. Fields such as _idBox, _pwBox, _keepChk,
        /// _authErrorLbl, the two tab buttons and their underlines, and the patch and install parts
        /// are assigned here. Methods like PerformSignIn, SwitchAuthMode, RefreshSignInArrowGlow
        /// and RefreshAuthInstallButton reach these elements through those fields, so they need
        /// this method to have run first.
        /// </summary>
        private void BuildAuthScreen()
        {
            _authScreen = new Grid();
            // The first column's 364 px matches the width given to the watermark layer on the left
            // panel; the second, star-sized column absorbs any extra window width.
            _authScreen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(364) });
            _authScreen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The border is drawn only on the right edge (thickness 0,0,1,0), so it forms a single
            // vertical divider against the right area, with its colour running top to bottom.
            Border left = new Border
            {
                Background = new LinearGradientBrush(
                    Color.FromArgb(250, 12, 13, 19),
                    Color.FromArgb(252, 8, 9, 13),
                    new Point(0.5, 0), new Point(0.5, 1)),
                BorderBrush = new LinearGradientBrush(Hex("#E2B76B"), Hex("#882026"), new Point(0, 0), new Point(0, 1)),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(0),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 28, ShadowDepth = 6, Opacity = 0.70 }
            };
            Grid.SetColumn(left, 0);

            // Grid children are layered in the order they are added, so the watermark goes in
            // first and sits beneath the content. ClipToBounds stops it from drawing past the
            // panel's edges.
            Grid leftInner = new Grid { ClipToBounds = true };
            leftInner.Children.Add(BuildInfinityWatermarkLayer(364, 720, 7, 0.075));
            // The DockPanel puts the header at the top and the footer at the bottom. The middle
            // area is added last, so it fills whatever height is left; adding another child after
            // it would take that space away.
            DockPanel leftContent = new DockPanel { Margin = new Thickness(32, 26, 32, 20) };
            leftInner.Children.Add(leftContent);
            left.Child = leftInner;

            // The transparent background makes the whole header hit-testable, including the gaps
            // between its children. With a null background, presses on empty spots would not reach
            // the drag handler.
            StackPanel header = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 14),
                Background = Brushes.Transparent
            };
            // WPF's DragMove throws if the left button is not down, so the ButtonState check
            // guards the call.
            header.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };

            StackPanel brandRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

            // The same logo source is passed to the QR graphic further down. If loading returns
            // null, the header shows only the brand text, and the QR graphic receives null.
            ImageSource leftLogoSrc = LoadEmbeddedImage("ur_logo.png");
            if (leftLogoSrc != null)
            {
                brandRow.Children.Add(new Image
                {
                    Source = leftLogoSrc,
                    Width = 74,
                    Height = 48,
                    Margin = new Thickness(0, 0, 10, 0),
                    Stretch = Stretch.Uniform,
                    Effect = new DropShadowEffect { Color = Hex("#C8923E"), BlurRadius = 14, ShadowDepth = 0, Opacity = 0.55 }
                });
            }
            StackPanel brandTextCol = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            brandTextCol.Children.Add(new TextBlock
            {
                Text = "UX Road",
                Foreground = BrushHex("#E6BF72"),
                FontSize = 22,
                FontWeight = FontWeights.ExtraBold
            });
            brandTextCol.Children.Add(new TextBlock
            {
                Text = L.T("110 CAP • SAVAŞ SUNUCUSU", "110 CAP • WAR SERVER"),
                Foreground = BrushHex("#9CA3AF"),
                FontSize = 9.5,
                FontWeight = FontWeights.Bold
            });
            brandRow.Children.Add(brandTextCol);
            header.Children.Add(brandRow);

            // With a width of 284 and an 8 px gap, each star-sized tab column gets (284 - 8) / 2 =
            // 138 px.
            Grid tabWrap = new Grid { Margin = new Thickness(0, 18, 0, 0), Width = 284 };
            tabWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tabWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            tabWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel tabLoginCol = new StackPanel();
            // Mode 0 is the sign-in form and mode 1 is the QR panel. The sign-in underline starts
            // red and the QR underline starts transparent, which matches the form starting visible
            // and the QR panel starting collapsed.
            _authTabLoginBtn = MakePillTab(L.T("⌨  Giriş Yap", "⌨  Sign In"), () => SwitchAuthMode(0));
            _authTabLoginLine = new Border
            {
                Height = 2,
                Background = BrushHex("#C82028"),
                CornerRadius = new CornerRadius(1),
                Margin = new Thickness(8, 3, 8, 0)
            };
            tabLoginCol.Children.Add(_authTabLoginBtn);
            tabLoginCol.Children.Add(_authTabLoginLine);
            Grid.SetColumn(tabLoginCol, 0);
            tabWrap.Children.Add(tabLoginCol);

            StackPanel tabQrCol = new StackPanel();
            _authTabQrBtn = MakePillTab(L.T("🛡  Kayıt QR", "🛡  Register QR"), () => SwitchAuthMode(1));
            _authTabQrLine = new Border
            {
                Height = 2,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(1),
                Margin = new Thickness(8, 3, 8, 0)
            };
            tabQrCol.Children.Add(_authTabQrBtn);
            tabQrCol.Children.Add(_authTabQrLine);
            Grid.SetColumn(tabQrCol, 2);
            tabWrap.Children.Add(tabQrCol);

            header.Children.Add(tabWrap);
            DockPanel.SetDock(header, Dock.Top);
            leftContent.Children.Add(header);

            // Children stack top to bottom in the order added: patch panel, note label, register
            // button, then the tail row with the link and version text.
            StackPanel footerArea = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Bottom };
            DockPanel.SetDock(footerArea, Dock.Bottom);

            // The panel starts collapsed, so it takes no footer height until its Visibility is
            // changed. The label's text here is only the initial content.
            _authPatchPanel = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(205, 18, 19, 27)),
                BorderBrush = BrushHex("#6B5328"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 10),
                Visibility = Visibility.Collapsed
            };
            StackPanel patchStack = new StackPanel();
            _authPatchLbl = new TextBlock
            {
                Text = "LOADING... (%0)",
                Foreground = BrushHex("#F4D078"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 5)
            };
            // A range of 0 to 100 lets the bar's Value be read directly as a percentage.
            _authPatchBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Height = 5,
                Background = BrushHex("#101219"),
                Foreground = BrushHex("#E2B76B"),
                BorderThickness = new Thickness(0)
            };
            patchStack.Children.Add(_authPatchLbl);
            patchStack.Children.Add(_authPatchBar);
            _authPatchPanel.Child = patchStack;
            footerArea.Children.Add(_authPatchPanel);

            // No text is set and the label starts collapsed, so it occupies no space until both
            // are assigned.
            _authLangNoteLbl = new TextBlock
            {
                Foreground = BrushHex("#F6D88C"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed
            };
            footerArea.Children.Add(_authLangNoteLbl);

            Button regBtn = new Button
            {
                Height = 36,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 4, 0, 6),
                Background = new LinearGradientBrush(
                    Hex("#25191C"), Hex("#141016"),
                    new Point(0, 0), new Point(1, 1)),
                Foreground = BrushHex("#F4D078"),
                BorderBrush = BrushHex("#B8893B"),
                BorderThickness = new Thickness(1.3),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = L.T("Yeni UX Road hesabı oluştur", "Create a new UX Road account")
            };
            // The animated lines are added before the text, so they draw behind the caption.
            // ClipToBounds keeps them inside the button's inner area.
            Grid regInner = new Grid { ClipToBounds = true };
            regInner.Children.Add(BuildAnimatedButtonLines(8, false, true));
            TextBlock regTxt = new TextBlock
            {
                Text = L.T("⚔  HESAP OLUŞTUR", "⚔  CREATE ACCOUNT"),
                Foreground = BrushHex("#F4D078"),
                FontSize = 11.5,
                FontWeight = FontWeights.ExtraBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            regInner.Children.Add(regTxt);
            regBtn.Content = regInner;
            regBtn.Template = MakeRoundedTemplate(9, true);
            // Each hover creates new brushes rather than changing shared ones. The leave handler
            // rebuilds exactly the colours from the initializer, so a change to the resting look
            // must be made both there and here.
            regBtn.MouseEnter += (s, e) => {
                regBtn.Background = new LinearGradientBrush(
                    Hex("#3E181D"), Hex("#201218"),
                    new Point(0, 0), new Point(1, 1));
                regBtn.BorderBrush = BrushHex("#E2B76B");
                regTxt.Foreground = BrushHex("#FFF4D2");
            };
            regBtn.MouseLeave += (s, e) => {
                regBtn.Background = new LinearGradientBrush(
                    Hex("#25191C"), Hex("#141016"),
                    new Point(0, 0), new Point(1, 1));
                regBtn.BorderBrush = BrushHex("#B8893B");
                regTxt.Foreground = BrushHex("#F4D078");
            };
            regBtn.Click += (s, e) => OpenWebRegister();
            footerArea.Children.Add(regBtn);

            DockPanel tailRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            // This link calls SwitchAuthMode(1), the same call as the QR tab, so it shows the
            // registration QR panel rather than a separate recovery view.
            Button forgotBtn = MakeLinkButton(L.T("GİRİŞ YAPAMIYOR MUSUN?", "CAN'T SIGN IN?"),
                (s, e) => SwitchAuthMode(1));
            forgotBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            tailRow.Children.Add(forgotBtn);

            // The text is "v1." followed by _localVersion, so a _localVersion of 24 shows
            // "v1.24". The text is not bound, so it keeps this value unless other code assigns a
            // new one.
            _authVersionLbl = new TextBlock
            {
                Text = "v1." + _localVersion,
                Foreground = BrushHex("#6B7280"),
                FontSize = 10.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            tailRow.Children.Add(_authVersionLbl);
            footerArea.Children.Add(tailRow);

            leftContent.Children.Add(footerArea);

            // The form and the QR panel go into the same cell of this grid, so they overlap, and
            // exactly one of them is meant to be visible at a time. Centering places that one in
            // the middle of the height the DockPanel leaves over.
            Grid middleArea = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };

            _authFormPanel = new StackPanel();

            _authFormPanel.Children.Add(MakeFieldLabel(L.T("KULLANICI ADI", "USERNAME")));
            _idBox = MakeGlassInput();
            _idBox.Text = "";
            // Any edit to the username refreshes the arrow glow, as any password change does
            // below, so the button's look follows both fields.
            _idBox.TextChanged += (s, e) => RefreshSignInArrowGlow();
            _authFormPanel.Children.Add(_idBox);

            _authFormPanel.Children.Add(MakeFieldLabel(L.T("ŞİFRE", "PASSWORD")));
            _pwBox = MakeGlassPasswordBox();
            _pwBox.PasswordChanged += (s, e) => RefreshSignInArrowGlow();
            // Pressing Return in the password box runs the same sign-in path as clicking the arrow
            // button. The username box has no such key handler.
            _pwBox.KeyDown += (s, e) => { if (e.Key == Key.Return) PerformSignIn(); };
            _authFormPanel.Children.Add(_pwBox);

            _keepChk = MakeCheckBox(L.T("Oturumu açık tut", "Keep me signed in"), true);
            _keepChk.Margin = new Thickness(0, 2, 0, 12);
            _authFormPanel.Children.Add(_keepChk);

            // The error label starts collapsed, so the form's layout does not reserve space for it
            // until a message is shown.
            _authErrorLbl = new TextBlock
            {
                Foreground = BrushHex("#FF6B6B"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
                Visibility = Visibility.Collapsed
            };
            _authFormPanel.Children.Add(_authErrorLbl);

            // The button is a 58 × 58 square. The template below gives it a corner radius of 18,
            // so it renders as a rounded square rather than a circle, which would need a radius of
            // 29.
            _signInBtn = new Button
            {
                Width = 58,
                Height = 58,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Background = BrushHex("#1A1C26"),
                BorderBrush = BrushHex("#3A3F52"),
                BorderThickness = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 14, 0, 6),
                ToolTip = L.T("UX Road’a giriş yap", "Sign in to UX Road")
            };
            // The arrow TextBlock is stored in a field so its colour can be changed apart from the
            // button's own brushes.
            _signInArrowTxt = new TextBlock
            {
                Text = "➜",
                Foreground = BrushHex("#8B93A7"),
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            _signInBtn.Content = _signInArrowTxt;

            // The custom template removes the default button chrome. Its TemplateBindings pass the
            // button's Background, BorderBrush and BorderThickness through to the Border, so
            // setting them on _signInBtn changes what is drawn. The ContentPresenter keeps the
            // arrow centred.
            ControlTemplate signInTpl = new ControlTemplate(typeof(Button));
            FrameworkElementFactory signInBorder = new FrameworkElementFactory(typeof(Border));
            signInBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            signInBorder.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            signInBorder.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            signInBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(18));
            FrameworkElementFactory signInContent = new FrameworkElementFactory(typeof(ContentPresenter));
            signInContent.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            signInContent.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            signInBorder.AppendChild(signInContent);
            signInTpl.VisualTree = signInBorder;
            _signInBtn.Template = signInTpl;
            _signInBtn.Click += (s, e) => PerformSignIn();
            _authFormPanel.Children.Add(_signInBtn);

            middleArea.Children.Add(_authFormPanel);

            // Starts collapsed, which matches mode 0 being the initial state set by the tab
            // underlines.
            _authQrPanel = new StackPanel { Visibility = Visibility.Collapsed, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // The 3 px border and 12 px padding on each side leave 192 - 2 × (3 + 12) = 162 px
            // square for the QR graphic.
            Border qrTile = new Border
            {
                Width = 192, Height = 192,
                Background = Brushes.White,
                BorderBrush = BrushHex("#E2B76B"),
                BorderThickness = new Thickness(3),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 14)
            };
            qrTile.Child = BuildStylizedQrGraphic(leftLogoSrc);
            _authQrPanel.Children.Add(qrTile);
            _authQrPanel.Children.Add(new TextBlock
            {
                Text = L.T("UX Road hesabını oluşturmak için QR kodu telefonunla okut.", "Scan the QR code with your phone to create a UX Road account."),
                Foreground = BrushHex("#D4D4D8"),
                FontSize = 11.5,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });
            // This button opens web registration, the same action as the footer's register button.
            Button webSignUpBtn = MakePrimaryButton(L.T("SİTEDEN KAYIT OL", "SIGN UP ON WEBSITE"), "#9E141B", "#C82028");
            webSignUpBtn.Height = 38;
            webSignUpBtn.Click += (s, e) => OpenWebRegister();
            _authQrPanel.Children.Add(webSignUpBtn);

            middleArea.Children.Add(_authQrPanel);

            leftContent.Children.Add(middleArea);
            _authScreen.Children.Add(left);

            // A transparent background makes empty parts of the right area hit-testable, so
            // pressing anywhere there starts a window drag.
            Grid rightArea = new Grid { Background = Brushes.Transparent };
            Grid.SetColumn(rightArea, 1);
            rightArea.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };

            _authPatchTopBadge = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(24, 18, 0, 0),
                Padding = new Thickness(12, 6, 14, 6),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(205, 14, 15, 22)),
                BorderBrush = BrushHex("#3A3F52"),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            StackPanel versionStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            versionStack.Children.Add(new Path
            {
                Data = Geometry.Parse("M 5,0 L 10,5 L 5,10 L 0,5 Z"),
                Fill = BrushHex("#E2B76B"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            _authPatchTopLbl = new TextBlock
            {
                Text = L.T("Canlı Sürüm • v", "Live Release • v") + _localVersion,
                Foreground = BrushHex("#F4D078"),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold
            };
            versionStack.Children.Add(_authPatchTopLbl);
            _authPatchTopBadge.Child = versionStack;
            // Marking the press handled keeps it from reaching the right area's drag, which would
            // swallow the release, and marking the release handled stops it bubbling further. The
            // badge applies an update only when one is pending and no patch is running; in every
            // other case the click does nothing.
            _authPatchTopBadge.MouseLeftButtonDown += (s, e) => e.Handled = true;
            _authPatchTopBadge.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                if (_hasPendingUpdate && !_isPatchBusy) ApplyPendingPatchAsync(false);
            };
            rightArea.Children.Add(_authPatchTopBadge);

            StackPanel rightContent = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(34, 0, 34, 38)
            };

            // The banner is optional: if the image fails to load, only the two text lines are
            // shown.
            ImageSource bannerSrc = LoadEmbeddedImage("uxroad_banner.png");
            if (bannerSrc != null)
            {
                rightContent.Children.Add(new Image
                {
                    Source = bannerSrc,
                    Height = 190,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, 6),
                    Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 22, ShadowDepth = 4 }
                });
            }

            rightContent.Children.Add(new TextBlock
            {
                Text = L.T("110 CAP • SAVAŞÇILARIN DİYARI", "110 CAP • REALM OF WARRIORS"),
                Foreground = BrushHex("#E2B76B"),
                FontSize = 11.5,
                FontWeight = FontWeights.Bold
            });
            rightContent.Children.Add(new TextBlock
            {
                Text = L.T("UX Road Savaş Meydanına Hoş Geldin", "Welcome to the UX Road Battlefield"),
                Foreground = Brushes.White,
                FontSize = 23,
                FontWeight = FontWeights.Bold,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 16, ShadowDepth = 2 }
            });
            rightArea.Children.Add(rightContent);

            rightArea.Children.Add(new TextBlock
            {
                Text = L.T("© 2026 UX Road. Tüm hakları saklıdır.", "© 2026 UX Road. All rights reserved."),
                Foreground = BrushHex("#8E929E"),
                FontSize = 10.5,
                FontWeight = FontWeights.Medium,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(34, 0, 26, 12),
                IsHitTestVisible = false
            });

            // The pill sits 36 px above the bottom-right corner. The install button's 88 px bottom
            // margin stacks it above the pill on the same 26 px right edge.
            Border videoPill = BuildVideoAudioPill(true);
            videoPill.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            videoPill.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            videoPill.Margin = new Thickness(0, 0, 26, 36);
            rightArea.Children.Add(videoPill);

            Grid authInstGrid = new Grid { ClipToBounds = true };
            // ClipToBounds alone clips to a square-cornered rectangle. Rebuilding a rounded 8.5 px
            // clip on every resize keeps the animated lines and the progress fill inside the
            // rounded corners. Zero-sized layouts are skipped.
            authInstGrid.SizeChanged += (s, e) =>
            {
                if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
                {
                    authInstGrid.Clip = new RectangleGeometry(
                        new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                        8.5, 8.5);
                }
            };
            authInstGrid.Children.Add(BuildAnimatedButtonLines(8.5, true, false));
            // The fill starts at zero width, so nothing is filled until its Width is changed. Its
            // left corners use 8.5 to match the clip, and it ignores hit testing so clicks reach
            // the button.
            _authInstallFill = new Border
            {
                Width = 0,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(8.5, 6, 6, 8.5),
                Background = new LinearGradientBrush(Hex("#E5A93B"), Hex("#F6D588"), new Point(0, 0), new Point(1, 0)),
                IsHitTestVisible = false
            };
            // The text is added after the fill, so it stays drawn on top of the fill as the fill
            // widens.
            _authInstallText = new TextBlock
            {
                Text = L.T("Kur", "Install"),
                Foreground = Brushes.White,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(18, 0, 18, 0)
            };
            authInstGrid.Children.Add(_authInstallFill);
            authInstGrid.Children.Add(_authInstallText);

            // Width and MinWidth are both 186, so the button keeps a fixed width whatever its
            // text. Its starting visibility comes from _needsInstall as read at build time.
            _authInstallBtn = new Button
            {
                Height = 46,
                MinWidth = 186,
                Width = 186,
                Margin = new Thickness(0, 0, 26, 88),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Background = new LinearGradientBrush(Hex("#C82028"), Hex("#8A141C"), new Point(0, 0), new Point(1, 1)),
                BorderBrush = MakeRotatingWarBorderBrush(5.5, false, 255),
                BorderThickness = new Thickness(1.6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Content = authInstGrid,
                Template = MakeRoundedTemplate(10, true),
                Effect = new DropShadowEffect
                {
                    Color = Hex("#C82028"),
                    BlurRadius = 18,
                    ShadowDepth = 2,
                    Opacity = 0.55
                },
                Visibility = _needsInstall ? Visibility.Visible : Visibility.Collapsed
            };
            // While an install is busy, hover changes are skipped so they do not overwrite the
            // button's appearance during that time. When not busy, leaving restores the exact
            // resting gradient from the initializer.
            _authInstallBtn.MouseEnter += (s, e) =>
            {
                if (_installBusy) return;
                _authInstallBtn.Background = new LinearGradientBrush(
                    Hex("#E12D39"), Hex("#A31621"), new Point(0, 0), new Point(1, 1));
            };
            _authInstallBtn.MouseLeave += (s, e) =>
            {
                if (_installBusy) return;
                _authInstallBtn.Background = new LinearGradientBrush(
                    Hex("#C82028"), Hex("#8A141C"), new Point(0, 0), new Point(1, 1));
            };
            _authInstallBtn.Click += (s, e) => RunFirstRunInstall();
            // This refresh runs after the handlers are attached and before the button enters the
            // visual tree, so the button's first shown state comes from RefreshAuthInstallButton.
            RefreshAuthInstallButton();
            rightArea.Children.Add(_authInstallBtn);

            // The right area goes into column 1, so it lies beside the left panel rather than over
            // it.
            _authScreen.Children.Add(rightArea);
        }
    }
}
