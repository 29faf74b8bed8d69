/*
 * Builds, in code, the launcher window's profile popover, sidebar rail icons, news thumbnail
 * cards, patch-note cards and voice-comms page. Popover items and rail icons pass a page index to
 * SwitchCenterPage (1 patch notes, 2 voice, 4 settings, 5 profile), or call PerformLauncherLogout.
 * Each rail icon's indicator bar and icon border are stored by page index in _railActiveBars and
 * _railIconBorders. The voice page copies saved voice fields into its controls, writes user
 * changes back to those fields and calls SaveVoiceSettings. Its handlers return early while
 * _isUpdatingUi is set, so refreshes made by code do not trigger a save.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        // =============================================================== PROFILE POPOVER (Modern Glassmorphic Panel)
        private void BuildProfilePopover()
        {
            // The popover is created collapsed, and every menu action collapses it again before it
            // runs. Alpha 248 makes the dark background nearly opaque.
            _profilePopover = new Border
            {
                Width = 230,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(248, 16, 17, 24)),
                BorderBrush = BrushHex("#C8923E"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                Visibility = Visibility.Collapsed,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 24,
                    ShadowDepth = 6
                }
            };

            var stack = new StackPanel();

            // User identity display header
            var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // LoadEmbeddedImage can return null. In that case the avatar is left as an empty
            // gold-ringed circle and no Image is added.
            ImageSource logoSrc = LoadEmbeddedImage("ur_logo.png");
            _popAvatarBorder = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = BrushHex("#151318"), BorderBrush = BrushHex("#C8923E"), BorderThickness = new Thickness(1.2),
                Margin = new Thickness(0, 0, 10, 0)
            };
            if (logoSrc != null)
            {
                // The 28 px logo sits inside the 36 px circle, so it clears the 1.2 px border on
                // every side.
                _popAvatarBorder.Child = new Image { Source = logoSrc, Width = 28, Height = 28, Stretch = Stretch.Uniform };
            }
            headerRow.Children.Add(_popAvatarBorder);

            var nameStack = new StackPanel();
            // Both header labels start with fixed placeholder text. They are kept in fields, so
            // other code in the class can replace the text after the popover is built.
            _popUserLbl = new TextBlock { Text = L.T("Oyuncu", "Player"), Foreground = Brushes.White, FontSize = 13.5, FontWeight = FontWeights.Bold };
            _popCharInfoLbl = new TextBlock { Text = L.T("Çevrimiçi", "Online"), Foreground = BrushHex("#E2B76B"), FontSize = 10.5 };
            nameStack.Children.Add(_popUserLbl);
            nameStack.Children.Add(_popCharInfoLbl);
            headerRow.Children.Add(nameStack);
            stack.Children.Add(headerRow);

            // Horizontal divider
            stack.Children.Add(new Border { Height = 1, Background = BrushHex("#2D2720"), Margin = new Thickness(0, 0, 0, 6) });

            // Profile Actions
            stack.Children.Add(MakePopoverItem(L.T("👤  Profilim & Şifre Değiştir", "👤  My Profile & Password"), () =>
            {
                // The popover is hidden first so it does not stay over the page that
                // SwitchCenterPage shows.
                _profilePopover.Visibility = Visibility.Collapsed;
                SwitchCenterPage(5);
            }));

            // This item and Sign Out below both call PerformLauncherLogout. They differ only in
            // label, position and text colour.
            stack.Children.Add(MakePopoverItem(L.T("⚡  Yeni Karakter / Hesapla Gir", "⚡  Sign in with another account"), () =>
            {
                _profilePopover.Visibility = Visibility.Collapsed;
                PerformLauncherLogout();
            }));

            // Voice Hub navigation
            stack.Children.Add(MakePopoverItem(L.T("🎙  Sesli Sohbet Merkezi", "🎙  Voice Comms Center"), () =>
            {
                _profilePopover.Visibility = Visibility.Collapsed;
                SwitchCenterPage(2);
            }));

            // Settings navigation
            stack.Children.Add(MakePopoverItem(L.T("⚙  Ayarlar", "⚙  Settings"), () =>
            {
                _profilePopover.Visibility = Visibility.Collapsed;
                SwitchCenterPage(4);
            }));

            // Patch Notes navigation
            stack.Children.Add(MakePopoverItem(L.T("📜  Yama Notları", "📜  Patch Notes"), () =>
            {
                _profilePopover.Visibility = Visibility.Collapsed;
                SwitchCenterPage(1);
            }));

            // A second divider separates Sign Out from the navigation items.
            stack.Children.Add(new Border { Height = 1, Background = BrushHex("#2D2720"), Margin = new Thickness(0, 6, 0, 6) });

            // The third argument overrides the default label colour, giving Sign Out a reddish
            // tint.
            stack.Children.Add(MakePopoverItem(L.T("⎋  Oturumu Kapat", "⎋  Sign Out"), () =>
            {
                _profilePopover.Visibility = Visibility.Collapsed;
                PerformLauncherLogout();
            }, "#FF7B85"));

            _profilePopover.Child = stack;
        }

        /// <summary>
        /// Creates a flat, left-aligned menu row. Its hover highlight and click action are wired up
        /// here, and the caller passes the action in as onClick.
        /// </summary>
        private Button MakePopoverItem(string text, Action onClick, string fgHex = "#E4E4E7")
        {
            var btn = new Button
            {
                Content = text,
                Height = 30,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 0, 8, 0),
                Background = Brushes.Transparent,
                Foreground = BrushHex(fgHex),
                BorderThickness = new Thickness(0),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            // Replacing the default template removes the standard button chrome. The Border binds
            // Background and Padding back to the button, so the background swaps in
            // MouseEnter/MouseLeave show up. Without the TemplateBinding, the hover colour would
            // have no visible effect.
            var tmpl = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            // The presenter is fixed to left and centre alignment inside the template. Because of
            // this, the HorizontalContentAlignment set above has no effect on layout.
            presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            tmpl.VisualTree = borderFactory;
            btn.Template = tmpl;

            // Hover is handled with events rather than template triggers. Leaving the button
            // always resets it to Transparent, whatever colour it had before.
            btn.MouseEnter += (s, e) => { btn.Background = BrushHex("#251D20"); };
            btn.MouseLeave += (s, e) => { btn.Background = Brushes.Transparent; };
            // The click invokes onClick with no arguments. Any state the action needs must be
            // captured by the caller's lambda.
            btn.Click += (s, e) => onClick();
            return btn;
        }

        // =============================================================== VERTICAL TILE RAIL ICONS
        private Border MakeRailIcon(string glyph, string tip, int pageIdx)
        {
            // The wrapper's Transparent background (not null) keeps the whole 46 px row
            // hit-testable, so a click anywhere in it counts, not only on the glyph.
            var wrapper = new Border
            {
                Height = 46, Margin = new Thickness(0, 3, 0, 3),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = tip
            };
            // The bar and the icon share one grid cell. The bar is aligned to the left edge and
            // the 42 px icon is centred over the same space.
            var grid = new Grid();

            // Active indicator bar on left edge
            var activeBar = new Border
            {
                Width = 3, Height = 24, CornerRadius = new CornerRadius(2),
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            };

            // Icon border container
            var iconBorder = new Border
            {
                Width = 42, Height = 42, CornerRadius = new CornerRadius(11),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The glyph starts in a muted grey. Other code must change glyphText through its parent
            // iconBorder, because glyphText itself is not stored.
            var glyphText = new TextBlock
            {
                Text = glyph, Foreground = BrushHex("#9CA3AF"), FontSize = 17,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            iconBorder.Child = glyphText;

            grid.Children.Add(activeBar);
            grid.Children.Add(iconBorder);
            wrapper.Child = grid;

            // Navigation fires on mouse-button release, not through a Click event. The lambda
            // captures pageIdx, so each icon always opens the page it was built with.
            wrapper.MouseLeftButtonUp += (s, e) => SwitchCenterPage(pageIdx);

            // Storage is keyed by pageIdx. Building a second icon with the same index overwrites
            // the earlier references, so only the newest icon can be highlighted.
            _railActiveBars[pageIdx] = activeBar;
            _railIconBorders[pageIdx] = iconBorder;
            return wrapper;
        }

        private Border MakeNewsThumbCard(string badge, string badgeHex, string title, Action onClick)
        {
            // Cards are a fixed 192x98 size. The 10 px left margin spaces them when they are
            // placed side by side.
            var card = new Border
            {
                Width = 192, Height = 98, CornerRadius = new CornerRadius(10), Margin = new Thickness(10, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(228, 14, 15, 22)),
                BorderBrush = BrushHex("#4E3C22"), BorderThickness = new Thickness(1),
                Padding = new Thickness(11), Cursor = Cursors.Hand
            };
            // Bottom alignment pins the badge and title to the lower edge of the card. A short
            // title leaves empty space above, and a long wrapped title grows upward.
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            // The badge colour comes from badgeHex, so each caller chooses the badge tint. Left
            // alignment keeps the badge only as wide as its text.
            var badgeBorder = new Border
            {
                Background = BrushHex(badgeHex), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2, 6, 2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6)
            };
            badgeBorder.Child = new TextBlock { Text = badge, Foreground = Brushes.White, FontSize = 9.5, FontWeight = FontWeights.Bold };
            stack.Children.Add(badgeBorder);
            stack.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            card.Child = stack;
            // Like the rail icons, the card reacts to mouse-button release and runs the caller's
            // action.
            card.MouseLeftButtonUp += (s, e) => onClick();
            return card;
        }

        /// <summary>
        /// Appends one card to the end of parent, so the order of calls sets the order shown. The
        /// title and body are shown as given and are not shortened.
        /// </summary>
        private void AddPatchCard(StackPanel parent, string title, string body)
        {
            // The shared glass card style is reused. Margin and padding are then overridden so
            // that stacked patch cards are spaced 10 px apart.
            Border card = MakeGlassCard();
            card.Margin = new Thickness(0, 0, 0, 10);
            card.Padding = new Thickness(16, 12, 16, 12);
            StackPanel sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, Foreground = BrushHex("#E2B76B"), FontSize = 13.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
            sp.Children.Add(new TextBlock { Text = body, Foreground = BrushHex("#D4D4D8"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
            card.Child = sp;
            parent.Children.Add(card);
        }

        // =============================================================== VOICE COMMS & MIC TEST HUB PAGE
        private UIElement BuildVoiceHubPage()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = L.T("SESLİ SOHBET MERKEZİ", "VOICE COMMS CENTER"), Foreground = BrushHex("#E2B76B"), FontSize = 11.5, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = L.T("Parti Sesli İletişim & Mikrofon Testi", "Party Voice Comms & Microphone Test"), Foreground = Brushes.White, FontSize = 23, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 16) });

            // Two equal star-sized columns are split by a fixed 16 px gutter. The left card goes
            // in column 0 and the right card in column 2.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // =========================================================== LEFT: COMMS & KEYBINDS CONTROL PANEL
            Border leftCard = MakeGlassCard();
            StackPanel leftSp = new StackPanel();
            leftCard.Child = leftSp;

            leftSp.Children.Add(new TextBlock { Text = L.T("İLETİŞİM & KISAYOL AYARLARI", "COMMS & HOTKEY SETTINGS"), Foreground = BrushHex("#E2B76B"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });

            // Initial check states are set in MakeCheckBox before the handlers are attached.
            // Building the page therefore does not call OnVoiceSettingChanged.
            _voiceEnabledChk = MakeCheckBox(L.T("Parti Sesli Sohbeti Aktif Et", "Enable Party Voice Chat"), _voiceEnabled);
            _voiceEnabledChk.Checked += OnVoiceSettingChanged;
            _voiceEnabledChk.Unchecked += OnVoiceSettingChanged;
            leftSp.Children.Add(_voiceEnabledChk);

            _voiceSelfMuteChk = MakeCheckBox(L.T("Mikrofonumu Sustur (Mute)", "Mute My Microphone"), _voiceSelfMute);
            _voiceSelfMuteChk.Checked += OnVoiceSettingChanged;
            _voiceSelfMuteChk.Unchecked += OnVoiceSettingChanged;
            leftSp.Children.Add(_voiceSelfMuteChk);

            leftSp.Children.Add(MakeFieldLabel(L.T("KONUŞMA MODU", "TALK MODE")));
            Grid modeGrid = new Grid { Margin = new Thickness(0, 4, 0, 14) };
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition());
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition());

            _modePttBtn = MakeSecondaryButton(L.T("BAS-KONUŞ (Basılı Tut)", "PUSH-TO-TALK (Hold)"));
            _modePttBtn.Height = 36;
            // Each mode button sets _voicePtt, saves it, and then calls RefreshVoiceControls. The
            // buttons themselves keep no selected state.
            _modePttBtn.Click += (s, e) => { _voicePtt = true; SaveVoiceSettings(); RefreshVoiceControls(); };
            Grid.SetColumn(_modePttBtn, 0);
            modeGrid.Children.Add(_modePttBtn);

            _modeAutoBtn = MakeSecondaryButton(L.T("OTO MOD (Ses Algılama)", "AUTO MODE (Voice Detect)"));
            _modeAutoBtn.Height = 36;
            _modeAutoBtn.Click += (s, e) => { _voicePtt = false; SaveVoiceSettings(); RefreshVoiceControls(); };
            Grid.SetColumn(_modeAutoBtn, 2);
            modeGrid.Children.Add(_modeAutoBtn);
            leftSp.Children.Add(modeGrid);

            leftSp.Children.Add(MakeFieldLabel(L.T("BAS-KONUŞ KISAYOL TUŞU", "PUSH-TO-TALK KEY")));
            // Clicking the button only sets _isCapturingKey and restyles it into a "press a key"
            // prompt. The button reads no key itself, and the initial label always names V.
            _bindKeyBtn = MakeSecondaryButton(L.T("Tuş Ata: V", "Bind Key: V"));
            _bindKeyBtn.Height = 38;
            _bindKeyBtn.Margin = new Thickness(0, 4, 0, 14);
            _bindKeyBtn.Click += (s, e) =>
            {
                _isCapturingKey = true;
                _bindKeyBtn.Content = L.T("BİR TUŞA BASIN (ESC = İptal)...", "PRESS A KEY (ESC = Cancel)...");
                _bindKeyBtn.BorderBrush = BrushHex("#E2B76B");
                _bindKeyBtn.Foreground = BrushHex("#F4D078");
            };
            leftSp.Children.Add(_bindKeyBtn);

            _voiceVolLbl = MakeFieldLabel(L.T("PARTİ ÇIKIŞ SES SEVİYESİ: %100", "PARTY OUTPUT VOLUME: 100%"));
            leftSp.Children.Add(_voiceVolLbl);
            // The slider runs from 0 to 100 and snaps to steps of 5. Value is set in the
            // initializer, before ValueChanged is attached, so loading the saved volume does not
            // trigger a save.
            _voiceVolSlider = new Slider { Minimum = 0, Maximum = 100, Value = _voiceMasterVol, TickFrequency = 5, IsSnapToTickEnabled = true, Margin = new Thickness(0, 6, 0, 4) };
            _voiceVolSlider.ValueChanged += (s, e) =>
            {
                // This guard stops the handler from saving while code updates the slider.
                if (_isUpdatingUi) return;
                // Snapping makes the value a multiple of 5, so the int cast loses nothing. For
                // example, 35.0 becomes 35.
                _voiceMasterVol = (int)_voiceVolSlider.Value;
                // Each language keeps the form of the initial label. At 35 the English label reads
                // "PARTY OUTPUT VOLUME: 35%".
                _voiceVolLbl.Text = L.T("PARTİ ÇIKIŞ SES SEVİYESİ: %" + _voiceMasterVol, "PARTY OUTPUT VOLUME: " + _voiceMasterVol + "%");
                SaveVoiceSettings();
            };
            leftSp.Children.Add(_voiceVolSlider);

            Grid.SetColumn(leftCard, 0);
            grid.Children.Add(leftCard);

            // =========================================================== RIGHT: MIC TEST & LOOPBACK CONTROLS
            Border rightCard = MakeGlassCard();
            StackPanel rightSp = new StackPanel();
            rightCard.Child = rightSp;

            rightSp.Children.Add(new TextBlock { Text = L.T("CANLI MİKROFON TESTİ & CİHAZ SEÇİMİ", "LIVE MIC TEST & DEVICE SELECTION"), Foreground = BrushHex("#E2B76B"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });

            rightSp.Children.Add(MakeFieldLabel(L.T("MİKROFON GİRİŞ AYGITI", "MICROPHONE INPUT DEVICE")));
            // Index 0 is a "default device" entry, so every real device sits one index higher than
            // its waveIn number.
            _micDevCombo = new ComboBox { Height = 30, Background = BrushHex("#1F222B"), Foreground = BrushHex("#0F172A"), FontSize = 11.5, Margin = new Thickness(0, 0, 0, 8) };
            _micDevCombo.Items.Add(L.T("Varsayılan Sistem Mikrofonu", "Default System Microphone"));
            int micCount = WinMmAudio.waveInGetNumDevs();
            // Entries are labelled "[i] name" using the zero-based device index from WinMmAudio.
            for (int i = 0; i < micCount; i++) _micDevCombo.Items.Add("[" + i + "] " + WinMmAudio.GetMicName(i));
            // A saved device is selected as index+1. For example, _voiceInDev 2 with 3 microphones
            // selects item 3. A value of -1, or a stale index at or above micCount, falls back to
            // item 0 (default).
            _micDevCombo.SelectedIndex = (_voiceInDev >= 0 && _voiceInDev < micCount) ? _voiceInDev + 1 : 0;
            _micDevCombo.SelectionChanged += (s, e) => 
            { 
                if (_isUpdatingUi) return;
                // This reverses the +1 offset. Choosing item 0 stores -1, which means the default
                // device.
                _voiceInDev = _micDevCombo.SelectedIndex - 1; 
                SaveVoiceSettings(); 
                // A running test is stopped and started again so that it picks up the newly chosen
                // device straight away.
                if (_micTestRunning) { StopMicTest(); StartMicTest(); }
            };
            rightSp.Children.Add(_micDevCombo);

            rightSp.Children.Add(MakeFieldLabel(L.T("HOPARLÖR / KULAKLIK ÇIKIŞI", "SPEAKER / HEADSET OUTPUT")));
            _spkDevCombo = new ComboBox { Height = 30, Background = BrushHex("#1F222B"), Foreground = BrushHex("#0F172A"), FontSize = 11.5, Margin = new Thickness(0, 0, 0, 10) };
            _spkDevCombo.Items.Add(L.T("Varsayılan Sistem Hoparlörü", "Default System Speaker"));
            // The speaker list follows the same layout as the microphones, using waveOut devices,
            // with item 0 as default.
            int spkCount = WinMmAudio.waveOutGetNumDevs();
            for (int i = 0; i < spkCount; i++) _spkDevCombo.Items.Add("[" + i + "] " + WinMmAudio.GetSpkName(i));
            // The mapping matches the microphones: a saved _voiceOutDev of k selects item k+1. An
            // out-of-range value selects the default entry.
            _spkDevCombo.SelectedIndex = (_voiceOutDev >= 0 && _voiceOutDev < spkCount) ? _voiceOutDev + 1 : 0;
            _spkDevCombo.SelectionChanged += (s, e) => 
            { 
                if (_isUpdatingUi) return;
                _voiceOutDev = _spkDevCombo.SelectedIndex - 1; 
                SaveVoiceSettings(); 
                // Changing the speaker also restarts a running test, so loopback playback moves to
                // the new output.
                if (_micTestRunning) { StopMicTest(); StartMicTest(); }
            };
            rightSp.Children.Add(_spkDevCombo);

            _micTestBtn = MakePrimaryButton(L.T("MİKROFON TESTİNİ BAŞLAT", "START MIC TEST"), "#C8923E", "#E2B76B");
            _micTestBtn.Foreground = BrushHex("#0B0A08");
            _micTestBtn.Height = 40;
            // One button both starts and stops the test, depending on _micTestRunning.
            _micTestBtn.Click += (s, e) =>
            {
                if (_micTestRunning) StopMicTest();
                else StartMicTest();
            };
            rightSp.Children.Add(_micTestBtn);

            // Loopback is switched on each time this page is built. Any earlier value of
            // _micLoopback is overwritten, and this setting is not saved with the other voice
            // settings.
            _micLoopbackChk = MakeCheckBox(L.T("Sesimi kendime geri dinlet (Canlı Loopback)", "Play my voice back to me (Live Loopback)"), true);
            _micLoopback = true;
            _micLoopbackChk.Checked += (s, e) => { _micLoopback = true; };
            _micLoopbackChk.Unchecked += (s, e) => { _micLoopback = false; };
            _micLoopbackChk.Margin = new Thickness(0, 10, 0, 12);
            rightSp.Children.Add(_micLoopbackChk);

            rightSp.Children.Add(MakeFieldLabel(L.T("ANLIK MİKROFON GİRİŞ SEVİYESİ", "LIVE MIC INPUT LEVEL")));
            // The level bar covers 0–100 and starts empty. It only shows a level once something
            // sets its Value.
            _micLevelBar = new ProgressBar { Height = 16, Minimum = 0, Maximum = 100, Value = 0, Background = BrushHex("#0E1015"), Foreground = BrushHex("#22C55E"), BorderBrush = BrushHex("#2D303B"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 10) };
            rightSp.Children.Add(_micLevelBar);

            // The status line starts as "test off" no matter whether a test is already running
            // when the page is built.
            _micTxStateLbl = new TextBlock { Text = L.T("Durum: Test kapalı", "Status: Test off"), Foreground = BrushHex("#9CA3AF"), FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
            rightSp.Children.Add(_micTxStateLbl);

            rightSp.Children.Add(new TextBlock
            {
                Text = L.T("Loopback açıkken tuşa basmadan da kendi sesinizi duyarsınız; oyun içinde parti odası + şeffaf mikrofon göstergesi otomatik açılır.", "With loopback on you hear yourself without pressing the key; in game the party room and transparent mic indicator open automatically."),
                Foreground = BrushHex("#71717A"), FontSize = 11, TextWrapping = TextWrapping.Wrap
            });

            Grid.SetColumn(rightCard, 2);
            grid.Children.Add(rightCard);

            // The two-card grid comes after the heading and subtitle in the page's vertical stack.
            panel.Children.Add(grid);
            // Only the outer panel is returned. The controls that later code needs are reached
            // through the fields assigned above.
            return panel;
        }
    }
}
