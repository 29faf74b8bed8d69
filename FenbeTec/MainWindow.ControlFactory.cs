/*
 * Builds the sign-in window's controls in code and holds the helpers for a line-based relay
 * protocol. Commands go out as one line and replies come back as one line of '|'-separated
 * key=value fields. SanitizeRelayField cleans values before they go into a command.
 * SendRelayCommand does one connect, write and read exchange with a 1.5 s connect limit, and
 * ExtractVal pulls fields out of the reply. Each factory method returns a new, unparented control
 * with fixed colours and sizes, and often hover handlers that swap brushes. Several replace the
 * button template with a Border around a ContentPresenter whose brushes are template-bound, so
 * those swaps become visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Reflection;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>TCP relay'e tek satırlık komut gönderip tek satır cevap okur.</summary>
        private static string SendRelayCommand(string cmdLine)
        {
            // A refused connection, a socket error or a dropped stream all end in the catch and
            // return null, the same as a timeout, so callers can't tell them apart and must treat
            // null as "no answer".
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    // The connect is started asynchronously so the wait on it can be bounded;
                    // GetServerEndpoint and RelayPort supply the host and port.
                    IAsyncResult connectAttempt = tcp.BeginConnect(GetServerEndpoint(), RelayPort, null, null);
                    // WaitOne(1500) gives up after 1.5 seconds, and the Connected check also
                    // catches an attempt that finished without connecting; either way null is
                    // returned and the using block disposes the client.
                    if (!connectAttempt.AsyncWaitHandle.WaitOne(1500) || !tcp.Connected) return null;
                    tcp.ReceiveTimeout = 5000;
                    // The writer uses UTF-8 without a byte order mark, so the relay's first line
                    // doesn't begin with BOM bytes. AutoFlush sends the command at WriteLine;
                    // without it the text would sit in the writer's buffer while ReadLine waited
                    // for a reply that never comes.
                    using (NetworkStream ns = tcp.GetStream())
                    using (StreamWriter wr = new StreamWriter(ns, new UTF8Encoding(false)) { AutoFlush = true })
                    using (StreamReader rd = new StreamReader(ns, Encoding.UTF8))
                    {
                        // WriteLine ends the command with Environment.NewLine, so cmdLine itself
                        // must hold no line breaks; SanitizeRelayField gives field values that
                        // form, otherwise the relay would see more than one line.
                        wr.WriteLine(cmdLine);
                        // Only the first reply line is read. The socket's 5-second receive timeout
                        // ends a wait for a reply that never comes in the catch, and ReadLine
                        // returns null if the server closes the connection before sending a line.
                        return rd.ReadLine();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>'|' ile ayrılmış mesajdan anahtar=değer alanını okur.</summary>
        private static string ExtractVal(string msg, string key, string defVal)
        {
            // Every segment, the first one included, is tested for key followed by '=', so key
            // "user" won't match "username=x", and with a repeated key the first match wins.
            // Example: "OK|name=Ali|lvl=3" with key "lvl" gives "3".
            foreach (string segment in msg.Split('|'))
                if (segment.StartsWith(key + "=")) return segment.Substring(key.Length + 1);
            // Reached when no segment carries the key, so the caller can't tell a missing field
            // from one that equals defVal.
            return defVal;
        }

        /// <summary>'|' alan ayracı ve satır sonlarını sanitize et.</summary>
        private static string SanitizeRelayField(string s)
        {
            // Null becomes empty, each '|' becomes '/' and each CR or LF becomes a space, so a
            // typed value can't add fields or lines to a relay command; outer whitespace is then
            // trimmed. Example: " a|b\r\n" becomes "a/b".
            return (s ?? "").Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// Alpha 236 of 255 keeps the card almost opaque, letting a little of the backdrop through.
        /// </summary>
        private Border MakeGlassCard()
        {
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(236, 15, 16, 22)),
                BorderBrush = BrushHex("#3B3022"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18)
            };
        }

        private TextBlock MakeFieldLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = BrushHex("#A1A1AA"),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        private TextBox MakeTextBox()
        {
            return new TextBox
            {
                Height = 36,
                Background = BrushHex("#181A24"),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                BorderBrush = BrushHex("#3F3528"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 7, 10, 6),
                FontSize = 13.5,
                Margin = new Thickness(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// The text is wrapped in its own TextBlock rather than given as plain content, so a long
        /// label wraps and takes the lighter colour.
        /// </summary>
        private CheckBox MakeCheckBox(string text, bool initChecked)
        {
            return new CheckBox
            {
                Content = new TextBlock { Text = text, Foreground = BrushHex("#D4D4D8"), FontSize = 12, TextWrapping = TextWrapping.Wrap },
                IsChecked = initChecked,
                Margin = new Thickness(0, 4, 0, 7)
            };
        }

        /// <summary>
        /// The hover handlers close over bgHex and hoverHex, so after any hover the button goes
        /// back to bgHex, even if a caller has since set a different Background.
        /// </summary>
        private Button MakePrimaryButton(string text, string bgHex, string hoverHex)
        {
            var btn = new Button
            {
                Content = text,
                Height = 42,
                Background = BrushHex(bgHex),
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            btn.MouseEnter += (s, e) => btn.Background = BrushHex(hoverHex);
            btn.MouseLeave += (s, e) => btn.Background = BrushHex(bgHex);
            return btn;
        }

        /// <summary>
        /// The hover handlers restore fixed colours, not the current ones, so a Background or
        /// BorderBrush a caller sets later is lost after the first hover.
        /// </summary>
        private Button MakeSecondaryButton(string text)
        {
            var btn = new Button
            {
                Content = text,
                Height = 34,
                Background = BrushHex("#1B1D26"),
                Foreground = BrushHex("#F4F4F5"),
                BorderBrush = BrushHex("#5C4828"),
                BorderThickness = new Thickness(1),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Template = MakeRoundedTemplate(8, true)
            };
            btn.MouseEnter += (s, e) => { btn.Background = BrushHex("#2A2D3C"); btn.BorderBrush = BrushHex("#E2B76B"); };
            btn.MouseLeave += (s, e) => { btn.Background = BrushHex("#1B1D26"); btn.BorderBrush = BrushHex("#5C4828"); };
            return btn;
        }

        /// <summary>
        /// onClick is invoked directly on each click, with no null check, so callers pass a
        /// non-null action; the Click sender and arguments are dropped.
        /// </summary>
        private Button MakePillTab(string text, Action onClick)
        {
            var btn = new Button
            {
                Content = text,
                Height = 30,
                Background = Brushes.Transparent,
                Foreground = BrushHex("#F4D078"),
                BorderThickness = new Thickness(0),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            btn.Click += (s, e) => onClick();
            return btn;
        }

        private Button MakeLinkButton(string text, RoutedEventHandler onClick)
        {
            var btn = new Button
            {
                Content = text,
                Background = Brushes.Transparent,
                Foreground = BrushHex("#A1A1AA"),
                BorderThickness = new Thickness(0),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(0, 2, 0, 2),
                Cursor = Cursors.Hand
            };
            // Replacing the template removes the default button chrome so only the text shows. The
            // Border's Transparent background, not a null one, lets the padded area take mouse
            // hits, and its Padding is template-bound to the button's 0,2,0,2.
            ControlTemplate template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            template.VisualTree = borderFactory;
            btn.Template = template;
            // Foreground set on the button is inherited by the text the ContentPresenter shows, so
            // this colour swap works through the custom template.
            btn.MouseEnter += (s, e) => { btn.Foreground = BrushHex("#F4D078"); };
            btn.MouseLeave += (s, e) => { btn.Foreground = BrushHex("#A1A1AA"); };
            // With a null onClick the button keeps its hover styling but does nothing when
            // clicked.
            if (onClick != null) btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Draws a 15×15 QR-like pattern on a 162×162 canvas. The pattern comes from a fixed seed,
        /// so it encodes nothing and is the same on every call.
        /// </summary>
        private UIElement BuildStylizedQrGraphic(ImageSource crest)
        {
            var root = new Grid();

            // Simulated QR code matrix drawing
            var qrCanvas = new Canvas { Width = 162, Height = 162 };
            int matrixSize = 15;
            // 162 / 15 gives 10.8 units per cell.
            double cellSize = 162.0 / matrixSize;

            // A fixed start value, so every call draws the same picture; changing it, the loop
            // order or the finder rules changes the pattern.
            uint seed = 0x5558524F;
            for (int r = 0; r < matrixSize; r++)
            {
                for (int c = 0; c < matrixSize; c++)
                {
                    // Three 4×4 corner blocks (top-left, top-right and bottom-left) mimic QR
                    // finder marks; with 15 cells the right and bottom blocks cover indices 11 to
                    // 14.
                    bool isFinder = (r < 4 && c < 4) || (r < 4 && c >= matrixSize - 4) || (r >= matrixSize - 4 && c < 4);
                    bool fill;
                    if (isFinder)
                    {
                        // Maps the cell to 0–3 within its block, e.g. r = 12 gives 12 − 11 = 1.
                        int localR = r < 4 ? r : r - (matrixSize - 4);
                        int localC = c < 4 ? c : c - (matrixSize - 4);
                        bool outer = (localR == 0 || localR == 3 || localC == 0 || localC == 3);
                        bool inner = (localR >= 1 && localR <= 2 && localC >= 1 && localC <= 2);
                        // outer covers the block's ring and inner its middle 2×2, so together they
                        // fill all 16 cells except local (1,2), which stays empty.
                        fill = outer || (inner && !(localR == 1 && localC == 2));
                    }
                    else
                    {
                        // A linear congruential step on a uint, which wraps modulo 2^32 in the
                        // default unchecked context. The state advances only on non-finder cells.
                        seed = seed * 1664525 + 1013904223;
                        // Only bit 24 of the new state decides whether this cell is filled.
                        fill = ((seed >> 24) & 1) == 1;
                    }

                    if (fill)
                    {
                        // Each dot is 0.6 smaller than its cell, which leaves a thin gap between
                        // neighbours; empty cells get no element at all.
                        var dot = new System.Windows.Shapes.Rectangle
                        {
                            Width = cellSize - 0.6,
                            Height = cellSize - 0.6,
                            Fill = BrushHex("#111319")
                        };
                        // The cell's index times 10.8 gives its position, e.g. c = 14 gives a left
                        // edge of 151.2.
                        Canvas.SetLeft(dot, c * cellSize);
                        Canvas.SetTop(dot, r * cellSize);
                        qrCanvas.Children.Add(dot);
                    }
                }
            }
            root.Children.Add(qrCanvas);

            // With a null crest only the pattern is returned. The crest Border is added after the
            // canvas so it draws on top, and with a fixed 40×40 size it sits centred in the Grid,
            // over the middle cells.
            if (crest != null)
            {
                var crestBorder = new Border
                {
                    Width = 40,
                    Height = 40,
                    CornerRadius = new CornerRadius(8),
                    Background = BrushHex("#090B10"),
                    BorderBrush = BrushHex("#C8923E"),
                    BorderThickness = new Thickness(1.5),
                    Child = new Image { Source = crest, Width = 30, Height = 30 }
                };
                root.Children.Add(crestBorder);
            }
            return root;
        }

        private void OpenWebRegister()
        {
            string regUrl = "https://launcher-site.example/register.php";
            try
            {
                // UseShellExecute passes the URL to the shell, which opens it with the default
                // handler instead of trying to run it as a program.
                Process.Start(new ProcessStartInfo(regUrl) { UseShellExecute = true });
            }
            catch
            {
                // Any exception from the launch is caught and shown as a toast instead of reaching
                // the caller.
                ShowToast(L.T("Web kayıt sayfası şu anda açılamadı.", "The web sign-up page could not be opened."));
            }
        }

        /// <summary>
        /// The template binds Background, BorderBrush and BorderThickness to the button, so the
        /// hover handlers' brush swaps show in the rounded Border; Padding is not bound.
        /// </summary>
        private Button MakeMiniIconBtn(string glyph, string tip, RoutedEventHandler onClick)
        {
            Button btn = new Button
            {
                Content = glyph,
                Width = 26,
                Height = 26,
                Margin = new Thickness(3, 0, 0, 0),
                Background = BrushHex("#1D1F28"),
                Foreground = BrushHex("#D4D4D8"),
                BorderBrush = BrushHex("#343846"),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                ToolTip = tip,
                Cursor = Cursors.Hand
            };
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            FrameworkElementFactory presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            template.VisualTree = borderFactory;
            btn.Template = template;
            btn.MouseEnter += (s, e) => { btn.Background = BrushHex("#2A2E3D"); btn.BorderBrush = BrushHex("#E2B76B"); };
            btn.MouseLeave += (s, e) => { btn.Background = BrushHex("#1D1F28"); btn.BorderBrush = BrushHex("#343846"); };
            if (onClick != null) btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Uses the same template structure as MakeMiniIconBtn, but with corner radius 7 and a
        /// 34×34 size; the resting background's alpha of 205 lets the backdrop show through.
        /// </summary>
        private Button MakeGlassSquareBtn(string glyph, string tip, RoutedEventHandler onClick)
        {
            Button btn = new Button
            {
                Content = glyph,
                Width = 34,
                Height = 34,
                Background = new SolidColorBrush(Color.FromArgb(205, 18, 20, 28)),
                Foreground = BrushHex("#E4E4E7"),
                BorderBrush = BrushHex("#4E3C22"),
                BorderThickness = new Thickness(1),
                FontSize = 14,
                ToolTip = tip,
                Cursor = Cursors.Hand
            };
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            FrameworkElementFactory presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            template.VisualTree = borderFactory;
            btn.Template = template;
            btn.MouseEnter += (s, e) =>
            {
                // Hover raises the alpha to 230 and warms the tint; MouseLeave rebuilds the exact
                // resting brush and border.
                btn.Background = new SolidColorBrush(Color.FromArgb(230, 34, 30, 26));
                btn.BorderBrush = BrushHex("#E2B76B");
            };
            btn.MouseLeave += (s, e) =>
            {
                btn.Background = new SolidColorBrush(Color.FromArgb(205, 18, 20, 28));
                btn.BorderBrush = BrushHex("#4E3C22");
            };
            if (onClick != null) btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Keeps the default button template and adds no hover handlers, unlike the other button
        /// factories here.
        /// </summary>
        private Button MakeChromeBtn(string text, RoutedEventHandler onClick)
        {
            var btn = new Button
            {
                Content = text,
                Width = 28,
                Height = 24,
                Margin = new Thickness(4, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(165, 22, 23, 28)),
                Foreground = BrushHex("#D4D4D8"),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            if (onClick != null) btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Shares every brush, size and padding with MakeGlassPasswordBox and differs only in
        /// bottom margin (12 against 10), so a change to the look needs both edited.
        /// </summary>
        private TextBox MakeGlassInput()
        {
            return new TextBox
            {
                Height = 40,
                Background = new SolidColorBrush(Color.FromArgb(185, 18, 20, 29)),
                Foreground = Brushes.White,
                CaretBrush = BrushHex("#E2B76B"),
                BorderBrush = new SolidColorBrush(Color.FromArgb(145, 200, 146, 62)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 9, 12, 7),
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 12)
            };
        }

        private PasswordBox MakeGlassPasswordBox()
        {
            return new PasswordBox
            {
                Height = 40,
                Background = new SolidColorBrush(Color.FromArgb(185, 18, 20, 29)),
                Foreground = Brushes.White,
                CaretBrush = BrushHex("#E2B76B"),
                BorderBrush = new SolidColorBrush(Color.FromArgb(145, 200, 146, 62)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 9, 12, 7),
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// resName must be the full manifest resource name. A missing resource, or any exception
        /// while decoding, gives null.
        /// </summary>
        private ImageSource LoadEmbeddedImage(string resName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(resName))
                {
                    if (stream != null)
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.StreamSource = stream;
                        // OnLoad makes EndInit read the whole stream at once, which is needed
                        // because the using block disposes the stream right after.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        // Freezing makes the bitmap read-only and usable from threads other than
                        // the one that built it.
                        bmp.Freeze();
                        return bmp;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// isTr picks the flag drawing, the label and the tooltip, and false gives the English
        /// version. onClick is invoked directly on each click, so callers pass a non-null action.
        /// </summary>
        private Button MakeFlagButton(bool isTr, Action onClick)
        {
            var flagGrid = new Grid
            {
                Width = 24,
                Height = 16,
                ClipToBounds = true
            };
            
            if (isTr)
            {
                // Draw Turkish flag geometrically with Ellipses
                flagGrid.Background = BrushHex("#E30A17");
                // The white circle spans x 4.5 to 13.5, and the red one added next spans 6.5 to
                // 13.7 and draws on top of it. What is left is a white crescent open to the right.
                flagGrid.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4.5, 0, 0, 0) });
                flagGrid.Children.Add(new Ellipse { Width = 7.2, Height = 7.2, Fill = BrushHex("#E30A17"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6.5, 0, 0, 0) });
                flagGrid.Children.Add(new System.Windows.Shapes.Path {
                    Data = Geometry.Parse("M 15.5,5.5 L 16.3,7.3 L 18.2,7.3 L 16.7,8.4 L 17.3,10.2 L 15.5,9.1 L 13.8,10.2 L 14.3,8.4 L 12.8,7.3 L 14.7,7.3 Z"),
                    Fill = Brushes.White
                });
            }
            else
            {
                // Draw British Union Jack (simplified diagonal crosses)
                flagGrid.Background = BrushHex("#012169");
                // Draw white inner diagonals
                flagGrid.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 0, X2 = 24, Y2 = 16, Stroke = Brushes.White, StrokeThickness = 3.0 });
                // Grid children draw in the order they are added. The thin red diagonals land on
                // the white ones, and the white and red crosses added after them cover the
                // diagonals at the centre.
                flagGrid.Children.Add(new System.Windows.Shapes.Line { X1 = 24, Y1 = 0, X2 = 0, Y2 = 16, Stroke = Brushes.White, StrokeThickness = 3.0 });
                // Draw red thin edges
                flagGrid.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 0, X2 = 24, Y2 = 16, Stroke = BrushHex("#C8102E"), StrokeThickness = 1.3 });
                flagGrid.Children.Add(new System.Windows.Shapes.Line { X1 = 24, Y1 = 0, X2 = 0, Y2 = 16, Stroke = BrushHex("#C8102E"), StrokeThickness = 1.3 });
                // White Cross
                flagGrid.Children.Add(new System.Windows.Shapes.Line { X1 = 12, Y1 = 0, X2 = 12, Y2 = 16, Stroke = Brushes.White, StrokeThickness = 4.6 });
                flagGrid.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 8, X2 = 24, Y2 = 8, Stroke = Brushes.White, StrokeThickness = 4.6 });
                // Red Cross
                flagGrid.Children.Add(new System.Windows.Shapes.Line { X1 = 12, Y1 = 0, X2 = 12, Y2 = 16, Stroke = BrushHex("#C8102E"), StrokeThickness = 2.6 });
                flagGrid.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 8, X2 = 24, Y2 = 8, Stroke = BrushHex("#C8102E"), StrokeThickness = 2.6 });
            }

            // Wrap flag inside a panel with text labels
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // ClipToBounds on the 24×16 grid trims strokes that run past its edges; the Border
            // adds a thin translucent edge and 4 units of space before the label.
            stack.Children.Add(new Border { CornerRadius = new CornerRadius(2), BorderBrush = BrushHex("#44FFFFFF"), BorderThickness = new Thickness(0.5), Child = flagGrid, Margin = new Thickness(0, 0, 4, 0) });
            stack.Children.Add(new TextBlock { Text = isTr ? "TR" : "EN", Foreground = Brushes.White, FontSize = 10.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });

            // Outer glass wrap button
            var btn = new Button
            {
                Content = stack,
                Height = 26,
                Padding = new Thickness(6, 2, 7, 2),
                Background = new SolidColorBrush(Color.FromArgb(180, 22, 24, 34)),
                BorderBrush = BrushHex("#3A3E4E"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = isTr ? L.T("Türkçe (TR)", "Türkçe (TR)") : L.T("English (EN)", "English (EN)")
            };

            // Unlike the icon buttons, this template also binds Padding, so the 6,2,7,2 padding
            // spaces the flag and label inside the rounded border; no hover handlers are attached.
            ControlTemplate template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            template.VisualTree = borderFactory;
            btn.Template = template;
            btn.Click += (s, e) => onClick();
            return btn;
        }
    }
}
