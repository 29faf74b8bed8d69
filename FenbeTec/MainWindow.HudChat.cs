/*
 * Builds two settings tabs and a floating chat window on top of the main window, and saves the
 * chat window's state and blocked names to local files. The quick chat tab and the voice tab each
 * turn control changes into HudSet calls, INI writes or voice field updates plus
 * SaveVoiceSettings. LoadChatState must run before BuildChatWindow, because the window is sized,
 * faded and shown from the _chat fields it fills. From then on, dragging, resizing, the opacity
 * slider and minimizing all update the same _chatX/_chatY/_chatW/_chatH fields. ClampChatToLayer
 * then keeps the window inside the canvas, and SaveChatState writes the fields back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace FenbeTec
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Returns a new StackPanel with the quick chat section and the emergency section, and
        /// saves each control's change as it happens.
        /// </summary>
        System.Windows.UIElement BuildSettingsChatTab()
        {
            var root = new StackPanel();
            var quickChatSection = MakeSettingsSection(root, L.T("HIZLI CHAT & OTO DUYURU", "QUICK CHAT & AUTO SHOUT"),
                L.T("Oyun içi 'Alarm' sekmesindeki hızlı mesajlar.", "The quick messages from the in-game 'Alert' tab."));
            var quickChatBody = SectionBody(quickChatSection);
            // The stored channel is forced into 0..2 before it selects an option: a stored 5 shows
            // as 2 (Guild), and -1 shows as 0 (All).
            AddChoiceRow(quickChatBody, L.T("KANAL", "CHANNEL"), new[] { L.T("Genel (All)", "All"), L.T("Parti", "Party"), L.T("Lonca", "Guild") },
                new[] { 0, 1, 2 }, Math.Max(0, Math.Min(2, HudInt("ChatChannel", 0))),
                v => HudSet("ChatChannel", v));
            AddChoiceRow(quickChatBody, L.T("VARSAYILAN MESAJ", "DEFAULT MESSAGE"), new[] { "1", "2", "3" }, new[] { 0, 1, 2 },
                Math.Max(0, Math.Min(2, HudInt("ChatSlot", 0))), v => HudSet("ChatSlot", v));
            // Fallback texts for the three message slots, passed to HudStrW when a slot has no
            // stored text.
            string[] defaultMsgs = { "PT pls / Party ariyorum", "WTS / WTB PM pls", "Job / Guild PT acik!" };
            for (int i = 0; i < 3; i++)
            {
                // The key is captured per iteration, so each LostFocus handler writes its own
                // slot: ChatMsg1, ChatMsg2, ChatMsg3.
                string key = "ChatMsg" + (i + 1);
                quickChatBody.Children.Add(MakeFieldLabel(L.T("MESAJ ", "MESSAGE ") + (i + 1)));
                var tb = MakeTextBox(); tb.Height = 32; tb.FontSize = 12.5; tb.MaxLength = 120;
                tb.Text = HudStrW(key, defaultMsgs[i]);
                // Saves only when the box loses focus, not on each keystroke, so one edit makes
                // one write.
                tb.LostFocus += (s, e) =>
                {
                    // Line breaks become spaces so the message stays on one line. A blank or
                    // whitespace-only entry is then written as null instead of an empty string.
                    string val = (tb.Text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
                    WritePrivateProfileStringW("PeldaVanHud", key, val.Length == 0 ? null : val, _iniPath);
                    MarkSettingsSaved();
                };
                quickChatBody.Children.Add(tb);
            }
            int intervalSec = HudInt("AutoChatIntervalSec", 20);
            // An out-of-range stored value is replaced, not clamped. For example, 3 or 400 both
            // become 20, while 45 is kept.
            if (intervalSec < 5 || intervalSec > 300) intervalSec = 20;
            var intLbl = MakeFieldLabel(L.T("OTO TEKRAR ARALIĞI: ", "AUTO REPEAT INTERVAL: ") + intervalSec + L.T(" sn", " s"));
            quickChatBody.Children.Add(intLbl);
            var intervalSlider = new Slider { Minimum = 5, Maximum = 300, Value = intervalSec, TickFrequency = 5, IsSnapToTickEnabled = true, Margin = new Thickness(0, 2, 0, 8) };
            // Subscribed after Value is set in the initializer, so building the tab does not write
            // the interval. The label always updates, but the value is stored only outside
            // _settingsLoading.
            intervalSlider.ValueChanged += (s, e) =>
            {
                int newInterval = (int)intervalSlider.Value;
                intLbl.Text = L.T("OTO TEKRAR ARALIĞI: ", "AUTO REPEAT INTERVAL: ") + newInterval + L.T(" sn", " s");
                if (!_settingsLoading) HudSet("AutoChatIntervalSec", newInterval);
            };
            quickChatBody.Children.Add(intervalSlider);
            var emergencySection = MakeSettingsSection(root, L.T("ACİL DURUM", "EMERGENCY"),
                null);
            // The emergency section has one toggle, bound to the AlertEnabled key with 1 passed as
            // its last argument.
            AddHudToggle(SectionBody(emergencySection), L.T("Ölüm & dayanıklılık sesli uyarısı", "Death & durability sound alert"), "AlertEnabled", 1);
            return root;
        }

        /// <summary>
        /// Returns a new StackPanel for party voice settings. Each control writes its voice field,
        /// then calls SaveVoiceSettings, RefreshVoiceControls and MarkSettingsSaved.
        /// </summary>
        System.Windows.UIElement BuildSettingsVoiceTab()
        {
            var root = new StackPanel();
            var voiceSection = MakeSettingsSection(root, L.T("PARTİ SESLİ SOHBET", "PARTY VOICE CHAT"),
                L.T("Mikrofon testi ve cihaz seçimi Sesli Telsiz sayfasında.", "Mic test and device selection are on the Voice page."));
            var voiceBody = SectionBody(voiceSection);
            var venCb = MakeCheckBox(L.T("Parti sesli sohbeti aktif", "Party voice chat enabled"), _voiceEnabled);
            // Returns early during _settingsLoading, so setting the box programmatically does not
            // save or refresh. The same handler serves both Checked and Unchecked and reads
            // IsChecked == true, so a null state counts as off.
            RoutedEventHandler voiceEnabledChanged = (s, e) =>
            {
                if (_settingsLoading) return;
                _voiceEnabled = venCb.IsChecked == true;
                SaveVoiceSettings();
                RefreshVoiceControls();
                MarkSettingsSaved();
            };
            venCb.Checked += voiceEnabledChanged; venCb.Unchecked += voiceEnabledChanged; voiceBody.Children.Add(venCb);
            var muCb = MakeCheckBox(L.T("Mikrofonumu sustur", "Mute my microphone"), _voiceSelfMute);
            RoutedEventHandler muteChanged = (s, e) =>
            {
                if (_settingsLoading) return;
                _voiceSelfMute = muCb.IsChecked == true;
                SaveVoiceSettings();
                RefreshVoiceControls();
                MarkSettingsSaved();
            };
            muCb.Checked += muteChanged; muCb.Unchecked += muteChanged; voiceBody.Children.Add(muCb);
            // The option values are {1, 0}: Push-to-Talk stores 1 and Auto stores 0, matching
            // _voicePtt ? 1 : 0. The key name in the Push-to-Talk label is read once from
            // _voicePttVk when the tab is built.
            AddChoiceRow(voiceBody, L.T("KONUŞMA MODU", "TALK MODE"), new[] { L.T("Bas-Konuş (", "Push-to-Talk (") + FormatVkName(_voicePttVk) + ")", L.T("Oto (ses algılama)", "Auto (voice detect)") }, new[] { 1, 0 },
                _voicePtt ? 1 : 0, v => { _voicePtt = v == 1; SaveVoiceSettings(); RefreshVoiceControls(); MarkSettingsSaved(); });
            var vsLbl = MakeFieldLabel(L.T("PARTİ ÇIKIŞ SESİ: %", "PARTY OUTPUT VOLUME: %") + _voiceMasterVol);
            voiceBody.Children.Add(vsLbl);
            var volSl = new Slider { Minimum = 0, Maximum = 100, Value = _voiceMasterVol, TickFrequency = 5, IsSnapToTickEnabled = true, Margin = new Thickness(0, 2, 0, 10) };
            // Unlike the interval slider, this returns before the label update during
            // _settingsLoading. So while loading, neither the field nor the label follows the
            // slider.
            volSl.ValueChanged += (s, e) =>
            {
                if (_settingsLoading) return;
                _voiceMasterVol = (int)volSl.Value;
                vsLbl.Text = L.T("PARTİ ÇIKIŞ SESİ: %", "PARTY OUTPUT VOLUME: %") + _voiceMasterVol;
                SaveVoiceSettings(); RefreshVoiceControls(); MarkSettingsSaved();
            };
            voiceBody.Children.Add(volSl);
            var openBtn = MakePrimaryButton(L.T("Sesli Telsiz Merkezi & Mikrofon Testi", "Voice Center & Mic Test"), "#C8923E", "#E2B76B");
            openBtn.Foreground = BrushHex("#0B0A08"); openBtn.Height = 36;
            // Switches the centre area to page index 2.
            openBtn.Click += (s, e) => SwitchCenterPage(2);
            voiceBody.Children.Add(openBtn);
            return root;
        }
        /// <summary>
        /// Treats null or empty, "*" and any "#" prefix as channel keys, which is the same split
        /// ConvKeyFor uses. Any other key is a player name.
        /// </summary>
        static bool IsChannelKey(string key) { return string.IsNullOrEmpty(key) || key == "*" || key.StartsWith("#"); }

        #region HudChat / HICHAT

        /// <summary>
        /// The block list sits next to the other settings in _settingDir, with one name per line.
        /// </summary>
        string ChatBlockPath { get { return Path.Combine(_settingDir, "PeldaVanChatBlock.txt"); } }

        /// <summary>
        /// Reads window geometry, opacity and open state from the Chat section of the INI, then
        /// reloads the block list.
        /// </summary>
        void LoadChatState()
        {
            // -1 is a marker for "no saved position". ClampChatToLayer sees the negative value and
            // computes a default place instead.
            _chatX = GetPrivateProfileIntA("Chat", "X", -1, _iniPath);
            _chatY = GetPrivateProfileIntA("Chat", "Y", -1, _iniPath);
            // Sizes have floors but no ceiling here: a stored W of 300 becomes 420, and a stored H
            // of 900 is kept until ClampChatToLayer fits it to the canvas.
            _chatW = Math.Max(420, GetPrivateProfileIntA("Chat", "W", 620, _iniPath));
            _chatH = Math.Max(260, GetPrivateProfileIntA("Chat", "H", 380, _iniPath));
            // Clamped to 30..100, the same range as the header opacity slider. A stored 10 becomes
            // 30, and 150 becomes 100.
            _chatOpacityPct = Math.Max(30, Math.Min(100, GetPrivateProfileIntA("Chat", "Opacity", 94, _iniPath)));
            _chatOpen = GetPrivateProfileIntA("Chat", "Open", 0, _iniPath) != 0;
            // Cleared first so a reload does not add names twice.
            _chatBlocked.Clear();
            // Names are trimmed and blank lines are skipped. Any read error is swallowed, which
            // leaves whatever was added before the failure.
            try { if (File.Exists(ChatBlockPath)) foreach (var line in File.ReadAllLines(ChatBlockPath, Encoding.UTF8)) if (line.Trim().Length > 0) _chatBlocked.Add(line.Trim()); }
            catch { }
        }
        /// <summary>
        /// Writes every chat window field each time it is called. It is called on each opacity
        /// slider change, at the end of a drag and at the end of a resize.
        /// </summary>
        void SaveChatState()
        {
            // Positions and sizes are cast to int and formatted with InvariantCulture, so the INI
            // always holds plain digits. For example, 612.7 is written as 612.
            WritePrivateProfileStringA("Chat", "X", ((int)_chatX).ToString(System.Globalization.CultureInfo.InvariantCulture), _iniPath);
            WritePrivateProfileStringA("Chat", "Y", ((int)_chatY).ToString(System.Globalization.CultureInfo.InvariantCulture), _iniPath);
            WritePrivateProfileStringA("Chat", "W", ((int)_chatW).ToString(System.Globalization.CultureInfo.InvariantCulture), _iniPath);
            WritePrivateProfileStringA("Chat", "H", ((int)_chatH).ToString(System.Globalization.CultureInfo.InvariantCulture), _iniPath);
            WritePrivateProfileStringA("Chat", "Opacity", _chatOpacityPct.ToString(System.Globalization.CultureInfo.InvariantCulture), _iniPath);
            WritePrivateProfileStringA("Chat", "Open", _chatOpen ? "1" : "0", _iniPath);
        }
        void SaveBlockedList()
        {
            // Rewrites the whole file from _chatBlocked, one name per line. Write errors are
            // ignored.
            try { File.WriteAllLines(ChatBlockPath, new List<string>(_chatBlocked).ToArray(), Encoding.UTF8); }
            catch { }
        }
        // Konuşma anahtarı: kanal satırı -> kanal adı; özel mesaj -> diğer kişi.
        static string ConvKeyFor(ChatLine line, string me)
        {
            // Null, empty and "*" targets all go to the one general conversation "*".
            if (string.IsNullOrEmpty(line.To) || line.To == "*") return "*";
            // Channel names are lowercased, so "#Ticaret" and "#ticaret" share one conversation
            // and match the lowercase keys in ConvTitle.
            if (line.To.StartsWith("#")) return line.To.ToLowerInvariant();
            // A whisper is filed under the other person. With me = "X", a line from X to Y and a
            // line from Y to X both give the key "Y". The comparison ignores case, but the name is
            // returned as stored.
            return string.Equals(line.From, me, StringComparison.OrdinalIgnoreCase) ? line.To : line.From;
        }
        /// <summary>
        /// Turns a ConvKeyFor key into a display title: fixed titles for "*", "#ticaret" and
        /// "#lfg", and a "✉ " prefix on the key for everything else.
        /// </summary>
        string ConvTitle(string key)
        {
            if (key == "*") return L.T("⚔ Genel", "⚔ General");
            if (key == "#ticaret") return L.T("💰 Ticaret", "💰 Trade");
            if (key == "#lfg") return L.T("🛡 Parti Arama", "🛡 Looking for Party");
            return "✉ " + key;
        }

        /// <summary>
        /// Creates the chat overlay. It is a collapsed layer Grid holding a Canvas, with the window
        /// Border placed on the Canvas at _chatX/_chatY. The Border's root Grid stacks a DockPanel
        /// (header and body) with the resize grip drawn over its bottom-right corner.
        /// </summary>
        void BuildChatWindow()
        {
            _chatLayer = new Grid { Visibility = Visibility.Collapsed };
            _chatCanvas = new Canvas();
            _chatLayer.Children.Add(_chatCanvas);
            // Any change in the canvas size re-runs the clamp, so the window stays visible when
            // the main window shrinks.
            _chatCanvas.SizeChanged += (s, e) => ClampChatToLayer();

            _chatWin = new Border
            {
                Width = _chatW, Height = _chatH,
                CornerRadius = new CornerRadius(12),
                Background = new LinearGradientBrush(Color.FromArgb(246, 20, 12, 14), Color.FromArgb(246, 10, 11, 16), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new LinearGradientBrush(Hex("#F1CC7E"), Hex("#9E141B"), new Point(0, 0), new Point(1, 1)),
                BorderThickness = new Thickness(2.5),
                Opacity = _chatOpacityPct / 100.0,
                Visibility = Visibility.Collapsed,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 32, ShadowDepth = 6, Opacity = 0.85 }
            };
            var root = new Grid();
            var dock = new DockPanel();
            root.Children.Add(dock);
            _chatWin.Child = root;

            // Başlık (sürükleme)
            var header = new Border
            {
                Height = 40, CornerRadius = new CornerRadius(10, 10, 0, 0),
                Background = new LinearGradientBrush(Hex("#5A0D12"), Hex("#1C1214"), new Point(0, 0), new Point(1, 0)),
                BorderBrush = BrushHex("#8A6B36"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 0, 8, 0), Cursor = Cursors.SizeAll
            };
            DockPanel.SetDock(header, Dock.Top);
            var headerDock = new DockPanel();
            var btnStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(btnStack, Dock.Right);
            btnStack.Children.Add(new TextBlock { Text = "◐", Foreground = BrushHex("#D4D4D8"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), ToolTip = L.T("Şeffaflık", "Transparency") });
            // Uses the same 30..100 range as LoadChatState. IsMoveToPointEnabled jumps the thumb
            // to a click. The Arrow cursor replaces the header's SizeAll cursor over the slider.
            var opSlider = new Slider { Minimum = 30, Maximum = 100, Value = _chatOpacityPct, Width = 80, VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true, Cursor = Cursors.Arrow, ToolTip = L.T("Pencere şeffaflığı", "Window transparency") };
            // Applies and saves on every change, so dragging the slider writes the INI many times.
            opSlider.ValueChanged += (s, e) => { _chatOpacityPct = (int)e.NewValue; _chatWin.Opacity = _chatOpacityPct / 100.0; SaveChatState(); };
            btnStack.Children.Add(opSlider);
            var minBtn = MakeMiniIconBtn("—", L.T("Küçült", "Minimize"), (s, e) => ToggleChatMinimized());
            minBtn.Width = 28; minBtn.Height = 28; minBtn.Margin = new Thickness(6, 0, 0, 0); minBtn.Cursor = Cursors.Hand;
            var closeBtn = MakeMiniIconBtn("✕", L.T("Kapat", "Close"), (s, e) => CloseChatWindow());
            closeBtn.Width = 28; closeBtn.Height = 28; closeBtn.Margin = new Thickness(4, 0, 0, 0); closeBtn.Cursor = Cursors.Hand;
            closeBtn.MouseEnter += (s, e) => closeBtn.Background = BrushHex("#B91C1C");
            btnStack.Children.Add(minBtn); btnStack.Children.Add(closeBtn);
            headerDock.Children.Add(btnStack);
            var title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(new TextBlock { Text = L.T("💬 SAVAŞ SOHBETİ", "💬 WAR CHAT"), Foreground = BrushHex("#F1CC7E"), FontSize = 13, FontWeight = FontWeights.Black, VerticalAlignment = VerticalAlignment.Center });
            _chatTitleLbl = new TextBlock { Text = "", Foreground = BrushHex("#E4E4E7"), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(_chatTitleLbl);
            headerDock.Children.Add(title);
            header.Child = headerDock;
            // The down, move and up handlers form one drag. Down records the start point, move
            // repositions, and up saves.
            header.MouseLeftButtonDown += OnChatHeaderDown;
            header.MouseMove += OnChatHeaderMove;
            header.MouseLeftButtonUp += OnChatHeaderUp;
            // OnChatHeaderDown marks the press handled, so the double-click handler asks for handled
            // presses too, and leaves those on the header's slider and buttons to them.
            header.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, e) => { if (e.ClickCount == 2 && !(e.OriginalSource is Slider) && !IsInsideButtonOrSlider(e.OriginalSource as DependencyObject)) ToggleChatMinimized(); }), true);
            dock.Children.Add(header);

            // Gövde: sol konuşma listesi + sağ mesajlar/giriş
            _chatBody = new Grid { Margin = new Thickness(8, 8, 8, 18) };
            // Three columns: a fixed 150 px conversation list, an 8 px gap, and the message area
            // taking the rest.
            _chatBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            _chatBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            _chatBody.ColumnDefinitions.Add(new ColumnDefinition());

            var leftBorder = new Border { Background = new SolidColorBrush(Color.FromArgb(160, 8, 8, 12)), CornerRadius = new CornerRadius(8), BorderBrush = BrushHex("#3E2F22"), BorderThickness = new Thickness(1), Padding = new Thickness(4) };
            var convScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _chatConvStack = new StackPanel();
            convScroll.Content = _chatConvStack;
            leftBorder.Child = convScroll;
            Grid.SetColumn(leftBorder, 0);
            _chatBody.Children.Add(leftBorder);

            var right = new DockPanel();
            Grid.SetColumn(right, 2);

            var inputRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Docked to the bottom and added before the message border. Because the DockPanel's
            // last child fills the remaining space, the message list takes everything above the
            // input row.
            DockPanel.SetDock(inputRow, Dock.Bottom);
            var sendBtn = MakePrimaryButton(L.T("GÖNDER", "SEND"), "#9E141B", "#C82028");
            sendBtn.Height = 36; sendBtn.Width = 92; sendBtn.FontSize = 12; sendBtn.Margin = new Thickness(6, 0, 0, 0);
            sendBtn.Click += (s, e) => SendChatFromInput();
            DockPanel.SetDock(sendBtn, Dock.Right);
            inputRow.Children.Add(sendBtn);
            _chatInput = MakeTextBox();
            _chatInput.Height = 36; _chatInput.Margin = new Thickness(0); _chatInput.FontSize = 13; _chatInput.MaxLength = 220;
            _chatInput.ToolTip = L.T("Enter: gönder • /w isim mesaj: özel mesaj", "Enter: send • /w name message: whisper");
            // Return sends the text and is marked handled so the key goes no further.
            _chatInput.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; SendChatFromInput(); } };
            inputRow.Children.Add(_chatInput);
            right.Children.Add(inputRow);

            var msgBorder = new Border { Background = new SolidColorBrush(Color.FromArgb(150, 6, 6, 9)), CornerRadius = new CornerRadius(8), BorderBrush = BrushHex("#3E2F22"), BorderThickness = new Thickness(1), Padding = new Thickness(8, 6, 4, 6) };
            _chatScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _chatMsgsStack = new StackPanel();
            _chatScroll.Content = _chatMsgsStack;
            msgBorder.Child = _chatScroll;
            right.Children.Add(msgBorder);

            _chatBody.Children.Add(right);
            dock.Children.Add(_chatBody);

            // Boyutlandırma tutacağı (sağ-alt)
            var resizeGrip = new Thumb { Width = 16, Height = 16, Cursor = Cursors.SizeNWSE, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Opacity = 0.8, Margin = new Thickness(0, 0, 3, 2), ToolTip = L.T("Boyutlandır", "Resize") };
            // A custom template replaces the Thumb's look with three short diagonal strokes drawn
            // in a 16 px square.
            var gripTemplate = new ControlTemplate(typeof(Thumb));
            var gripPath = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            gripPath.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 14,4 L 4,14 M 14,9 L 9,14 M 14,13 L 13,14"));
            gripPath.SetValue(System.Windows.Shapes.Shape.StrokeProperty, BrushHex("#E2B76B"));
            gripPath.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.5);
            gripPath.SetValue(FrameworkElement.WidthProperty, 16.0);
            gripPath.SetValue(FrameworkElement.HeightProperty, 16.0);
            gripTemplate.VisualTree = gripPath;
            resizeGrip.Template = gripTemplate;
            // The new size is clamped between the minimum and the canvas size minus 10 px. On a
            // 1000 px wide canvas, 600 + 500 gives min(990, 1100) = 990. If the canvas is narrower
            // than 430 px, Max wins and the width stays 420.
            resizeGrip.DragDelta += (s, e) =>
            {
                _chatW = Math.Max(420, Math.Min(_chatCanvas.ActualWidth - 10, _chatW + e.HorizontalChange));
                _chatH = Math.Max(260, Math.Min(_chatCanvas.ActualHeight - 10, _chatH + e.VerticalChange));
                _chatWin.Width = _chatW;
                // While minimized, the visible height stays at 44 and only the stored _chatH
                // changes.
                if (!_chatMinimized) _chatWin.Height = _chatH;
                ClampChatToLayer();
            };
            // Saves once per resize, not once per drag step.
            resizeGrip.DragCompleted += (s, e) => SaveChatState();
            root.Children.Add(resizeGrip);

            _chatCanvas.Children.Add(_chatWin);
            // The window reopens if it was open when the state was last saved.
            if (_chatOpen) _chatWin.Visibility = Visibility.Visible;
            // Runs at Loaded priority, once layout has given the canvas an ActualWidth. Before
            // that, ClampChatToLayer exits on its size check.
            this.Dispatcher.BeginInvoke(new Action(() => { ClampChatToLayer(); RenderChatAll(); }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Places the window on first use, shrinks it to fit the canvas, and keeps its top-left
        /// corner inside the canvas. It writes the results back into the _chat fields.
        /// </summary>
        void ClampChatToLayer()
        {
            if (_chatCanvas == null || _chatWin == null) return;
            double W = _chatCanvas.ActualWidth, H = _chatCanvas.ActualHeight;
            // Skips layouts smaller than 50 px, such as before the first measure, so the window is
            // not crushed to a tiny size.
            if (W < 50 || H < 50) return;
            if (_chatX < 0 || _chatY < 0)
            {
                // The default X centres the window in the space between RailWidth and SocialWidth,
                // at least 10 px past the rail. The default Y sits 150 px above the bottom but no
                // higher than 60: with H = 900 and _chatH = 380, Y = 370.
                _chatX = RailWidth + Math.Max(10, (W - RailWidth - SocialWidth - _chatW) / 2);
                _chatY = Math.Max(60, H - _chatH - 150);
            }
            // The window is kept at least 10 px smaller than the canvas. The reduced size stays in
            // the fields even after the canvas grows again.
            _chatW = Math.Min(_chatW, W - 10);
            _chatH = Math.Min(_chatH, H - 10);
            _chatWin.Width = _chatW;
            if (!_chatMinimized) _chatWin.Height = _chatH;
            // Clamping uses the real visible height, 44 when minimized, so a minimized bar can sit
            // lower than a full window could.
            double visibleH = _chatMinimized ? 44 : _chatH;
            // For example, with W = 1200, _chatW = 620 and _chatX = 700, X becomes min(580, 700) =
            // 580.
            _chatX = Math.Max(0, Math.Min(W - _chatW, _chatX));
            _chatY = Math.Max(0, Math.Min(H - visibleH, _chatY));
            Canvas.SetLeft(_chatWin, _chatX);
            Canvas.SetTop(_chatWin, _chatY);
        }

        void OnChatHeaderDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Presses on the slider or buttons in the header are left to those controls, so they
            // do not start a drag.
            if (e.OriginalSource is Slider || IsInsideButtonOrSlider(e.OriginalSource as DependencyObject)) return;
            _chatDragging = true;
            _chatDragStart = e.GetPosition(_chatCanvas);
            _chatDragOrigX = _chatX; _chatDragOrigY = _chatY;
            ((UIElement)sender).CaptureMouse();
            e.Handled = true;
        }
        /// <summary>
        /// Walks up from the clicked element. It uses the visual parent for Visuals and the logical
        /// parent otherwise, so text elements that are not Visuals still reach their containing
        /// button.
        /// </summary>
        static bool IsInsideButtonOrSlider(DependencyObject d)
        {
            while (d != null)
            {
                if (d is System.Windows.Controls.Primitives.ButtonBase || d is Slider || d is System.Windows.Controls.Primitives.Thumb) return true;
                d = (d is Visual) ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }
        void OnChatHeaderMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_chatDragging) return;
            Point p = e.GetPosition(_chatCanvas);
            // The position is computed from the total offset since the press, not added step by
            // step. Pressing at (100, 50) and moving to (130, 40) gives the original X + 30 and Y
            // − 10, and clamping in one step does not carry into the next.
            _chatX = _chatDragOrigX + (p.X - _chatDragStart.X);
            _chatY = _chatDragOrigY + (p.Y - _chatDragStart.Y);
            ClampChatToLayer();
        }
        void OnChatHeaderUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Ignores a release that did not start a drag, such as one over the header buttons.
            if (!_chatDragging) return;
            _chatDragging = false;
            ((UIElement)sender).ReleaseMouseCapture();
            // Saves once when the drag ends.
            SaveChatState();
        }
        void ToggleChatMinimized()
        {
            // Minimizing hides the body and shrinks the window to a 44 px bar. Restoring brings
            // back the stored _chatH.
            _chatMinimized = !_chatMinimized;
            _chatBody.Visibility = _chatMinimized ? Visibility.Collapsed : Visibility.Visible;
            // Thumb children of the root Grid, which is the resize grip, share the body's
            // visibility, so a minimized bar cannot be resized.
            foreach (UIElement child in ((Grid)_chatWin.Child).Children)
                if (child is Thumb) child.Visibility = _chatBody.Visibility;
            _chatWin.Height = _chatMinimized ? 44 : _chatH;
            // Re-clamped because the height just changed. Restoring a bar near the bottom edge
            // moves the window up so the full height fits.
            ClampChatToLayer();
        }
        #endregion
    }
}
