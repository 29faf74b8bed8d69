/*
 * Builds the launcher's server picker rows, the release-notes page and the tabbed settings page,
 * and reads and writes the settings they show. Settings controls are built with their current
 * values from the "PeldaVanHud" section of the INI file at _iniPath, and each change is written
 * back at once through HudSet or HudSetStr. Each write then calls MarkSettingsSaved to update the
 * footer status text. While BuildSettingsPage runs, _settingsLoading suppresses both the writes
 * and the status update. SwitchSettingsTab shows one of six stacked panels, and ResetSettingsTab
 * writes that tab's default values and then rebuilds the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Clears _serverListStack and adds one clickable row per entry in _serverNodes. A row
        /// shows a status dot, a flag badge, the name, an optional distance, tag pills and the
        /// ping. Clicking a row selects that server, saves the choice, closes the popup and shows a
        /// toast.
        /// </summary>
        private void RebuildServerListItems()
        {
            // The popup stack may not exist yet, so calling this before the popup is built does
            // nothing.
            if (_serverListStack == null) return;
            // Removes the old rows so that calling this again replaces the rows instead of adding
            // duplicates.
            _serverListStack.Children.Clear();
            foreach (GameServerNode n in _serverNodes)
            {
                // Separator entries in the node list get no row.
                if (n.IsSeparator) continue;
                bool isSelected = _selectedServer == n;
                // When a status probe exists and reports the server offline, every row is shown
                // red whatever its ping. Otherwise the colour level comes from that node's own
                // ping.
                string pingLevel = _hasServerStatusProbe && !_serverOnline ? "red" : LevelFromMs(n.PingMs);
                // The selected row gets a brighter background, a gold border and a 2px thickness.
                // The default server, when not selected, gets a dimmer gold 1px border, and all
                // other rows get a transparent border.
                var rowBtn = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 2, 0, 2),
                    Background = isSelected ? new SolidColorBrush(Color.FromArgb(240, 52, 34, 20)) : new SolidColorBrush(Color.FromArgb(150, 24, 22, 28)),
                    BorderBrush = isSelected ? BrushHex("#F1CC7E") : (n.IsDefault ? BrushHex("#8A6B36") : Brushes.Transparent),
                    BorderThickness = new Thickness(isSelected ? 2 : 1),
                    Cursor = Cursors.Hand,
                };
                var rowDock = new DockPanel();

                var leftPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var dot = new Ellipse { Width = 9, Height = 9, Fill = BrushHex(GetServerStatusColorHex(pingLevel)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) };
                leftPanel.Children.Add(dot);
                leftPanel.Children.Add(MakeCountryFlagBadge(n.FlagCode));
                var namePanel = new StackPanel { Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                namePanel.Children.Add(new TextBlock { Text = ServerDisplayName(n), Foreground = isSelected ? BrushHex("#F8E2A6") : Brushes.White, FontSize = 12.5, FontWeight = isSelected ? FontWeights.ExtraBold : FontWeights.SemiBold });
                // A negative distance means none is known, so the distance line is left out. For
                // example, 1234.6 km is rounded to 1235 and formatted with the current culture's
                // group separator, such as "≈ 1,235 km".
                if (n.DistanceKm >= 0)
                {
                    namePanel.Children.Add(new TextBlock { Text = "≈ " + Math.Round(n.DistanceKm).ToString("N0", CultureInfo.CurrentCulture) + " km", Foreground = BrushHex("#71717A"), FontSize = 9.5 });
                }
                leftPanel.Children.Add(namePanel);
                rowDock.Children.Add(leftPanel);

                var rightPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                if (n.IsDefault) rightPanel.Children.Add(MakeTagPill(L.T("★ VARSAYILAN", "★ DEFAULT"), "#9E141B", "#FDE68A"));
                if (n.IsNearest) rightPanel.Children.Add(MakeTagPill(L.T("📍 EN YAKIN", "📍 NEAREST"), "#3A2A14", "#F1CC7E"));
                // The ping label has a fixed width of 62 so the values line up on the right. A
                // negative ping shows "— ms", and an estimated value gets a "~" prefix, so an
                // unmeasured 45 shows as "~45 ms". The tooltip says whether the figure comes from
                // a TCP measurement or from distance.
                rightPanel.Children.Add(new TextBlock
                {
                    Text = n.PingMs >= 0 ? ((n.PingMeasured ? "" : "~") + n.PingMs + " ms") : "— ms",
                    Foreground = BrushHex(GetServerStatusColorHex(pingLevel)),
                    FontSize = 12,
                    FontWeight = FontWeights.ExtraBold,
                    Width = 62,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = n.PingMeasured ? L.T("Gerçek ölçüm (TCP)", "Real measurement (TCP)") : L.T("Konumuna olan mesafeden tahmin edildi", "Estimated from the distance to your location"),
                });
                rowDock.Children.Add(rightPanel);
                rowBtn.Child = rowDock;

                // The event lambdas below refer to this node, so it is kept in a local for the
                // selection checks and the click handler.
                var captured = n;
                // Hover colours change only rows that are not selected, so the selected row keeps
                // its highlight background.
                rowBtn.MouseEnter += (s, e) => { if (_selectedServer != captured) rowBtn.Background = new SolidColorBrush(Color.FromArgb(220, 44, 24, 26)); };
                rowBtn.MouseLeave += (s, e) => { if (_selectedServer != captured) rowBtn.Background = new SolidColorBrush(Color.FromArgb(150, 24, 22, 28)); };
                rowBtn.MouseLeftButtonUp += (s, e) =>
                {
                    _selectedServer = captured;
                    // The flag passed is true when the picked server is not the default one.
                    PersistSelectedServer(!captured.IsDefault);
                    _serverListPopup.Visibility = Visibility.Collapsed;
                    RefreshServerChipUi();
                    ShowToast(L.T("Sunucu seçildi: ", "Server selected: ") + ServerDisplayName(captured));
                };
                _serverListStack.Children.Add(rowBtn);
            }
        }

        /// <summary>
        /// Builds a small rounded label with the given background and text colours. Its right
        /// margin of 6 separates several pills placed side by side.
        /// </summary>
        private Border MakeTagPill(string text, string bgHex, string fgHex)
        {
            return new Border
            {
                Background = BrushHex(bgHex),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, Foreground = BrushHex(fgHex), FontSize = 9.5, FontWeight = FontWeights.ExtraBold },
            };
        }

        /// <summary>
        /// Builds the release-notes page: two heading lines, then a scrollable stack of three fixed
        /// cards added through AddPatchCard. Each card's title and body come in Turkish and English
        /// pairs.
        /// </summary>
        private UIElement BuildPatchNotesPage()
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = L.T("YAMA NOTLARI & SAVAŞ RAPORU", "PATCH NOTES & WAR REPORT"), Foreground = BrushHex("#E2B76B"), FontSize = 11.5, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = L.T("UX Road Sürüm Notları", "UX Road Release Notes"), Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeights.Black, Margin = new Thickness(0, 2, 0, 14) });

            // The cards scroll inside a maximum height of 540, so a long list does not stretch the
            // page.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 540 };
            var cardsPanel = new StackPanel();
            scroll.Content = cardsPanel;

            AddPatchCard(cardsPanel,
                L.T("İlk kurulum", "First-time setup"),
                L.T("UX Road bilgisayarında kurulu değilse giriş ekranındaki Kur düğmesini kullan.",
                    "If UX Road is missing from this PC, select Install on the sign-in screen."));
            AddPatchCard(cardsPanel,
                L.T("Oyuna giriş", "Enter the game"),
                L.T("Hesabınla giriş yapıp Oyna’ya bastığında karakter seçimine geçersin. Launcher açık kalır ve video sesi oyun kapanınca geri gelir.",
                    "Sign in and press Play to reach character selection. The launcher stays open and video audio returns when the game closes."));
            AddPatchCard(cardsPanel,
                L.T("Arayüz ve oyun dili", "Launcher and game language"),
                L.T("Sağ üstteki bayraklarla launcher dilini hemen değiştirebilirsin. Oyunun dili bir sonraki açılışta değişir.",
                    "Use the flags in the top right to change the launcher language. The game language updates on its next launch."));

            panel.Children.Add(scroll);
            return panel;
        }

        /// <summary>
        /// Reads an integer from the "PeldaVanHud" section. GetPrivateProfileIntA returns def when
        /// the key or the file is missing.
        /// </summary>
        private int HudInt(string key, int def)
        {
            return GetPrivateProfileIntA("PeldaVanHud", key, def, _iniPath);
        }

        /// <summary>
        /// Writes the integer with the invariant culture, so the INI text never depends on the
        /// user's number format, and then updates the saved status label.
        /// </summary>
        private void HudSet(string key, int v)
        {
            WritePrivateProfileStringA("PeldaVanHud", key, v.ToString(CultureInfo.InvariantCulture), _iniPath);
            MarkSettingsSaved();
        }

        /// <summary>
        /// ANSI string counterpart of HudSet; it also refreshes the status label after writing.
        /// </summary>
        private void HudSetStr(string key, string v)
        {
            WritePrivateProfileStringA("PeldaVanHud", key, v, _iniPath);
            MarkSettingsSaved();
        }

        /// <summary>
        /// Reads a string through the wide-character API into a 260-character buffer, so at most
        /// 259 characters plus the terminator come back. def is returned when the key is absent.
        /// </summary>
        private string HudStrW(string key, string def)
        {
            StringBuilder sb = new StringBuilder(260);
            GetPrivateProfileStringW("PeldaVanHud", key, def, sb, 260, _iniPath);
            return sb.ToString();
        }

        /// <summary>
        /// Loads launcher-side state that is kept outside the HUD section: the manual server flag,
        /// the popup opacity, the geo cache, the chat state and whether a start-with-Windows entry
        /// exists.
        /// </summary>
        private void LoadExtraState()
        {
            // Any non-zero stored value counts as true.
            _serverManual = GetPrivateProfileIntA("Launcher", "ServerManual", 0, _iniPath) != 0;
            // Keeps the popup opacity between 35 and 100 percent: a stored 20 becomes 35, 150
            // becomes 100, and a missing key gives 100.
            _serverPopupOpacityPct = Math.Max(35, Math.Min(100, GetPrivateProfileIntA("Launcher", "ServerPopupOpacity", 100, _iniPath)));
            LoadGeoCache();
            LoadChatState();
            // The Run key is opened read-only, and only the presence of a "ZENVEVEX" value is
            // checked. If the key is missing, or opening it throws, start-with-Windows is treated
            // as off.
            try
            {
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    _startWithWindows = runKey != null && runKey.GetValue("ZENVEVEX") != null;
                }
            }
            catch { _startWithWindows = false; }
        }

        /// <summary>
        /// Replaces the footer status text after a write. It does nothing while the settings page
        /// is being built or before its label exists.
        /// </summary>
        private void MarkSettingsSaved()
        {
            if (_settingsLoading || _settingsStatusLbl == null) return;
            // The message depends on whether any "zenvevex_client" process is running at the moment
            // of the write.
            bool gameRunning = Process.GetProcessesByName("zenvevex_client").Length > 0;
            _settingsStatusLbl.Text = gameRunning
                ? L.T("✔ Kaydedildi • Oyun içi Oto/HUD ayarları birkaç saniye içinde otomatik uygulanır.", "✔ Saved • In-game Auto/HUD settings apply automatically within seconds.")
                : L.T("✔ Kaydedildi • Oyunu başlattığında uygulanır.", "✔ Saved • Applied when you start the game.");
            _settingsStatusLbl.Foreground = BrushHex("#4ADE80");
        }

        /// <summary>
        /// Builds the settings page as a DockPanel. The header holds the title, six tab buttons and
        /// the running-game warning, the footer holds the reset button and the status label, and
        /// the six tab panels fill the rest. _settingsLoading is true for the whole build, so
        /// control setup writes nothing to the INI.
        /// </summary>
        private UIElement BuildSettingsPage()
        {
            _settingsLoading = true;
            var root = new DockPanel();

            var header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            header.Children.Add(new TextBlock { Text = L.T("CEPHANELİK • OYUN & LAUNCHER AYARLARI", "ARMORY • GAME & LAUNCHER SETTINGS"), Foreground = BrushHex("#E2B76B"), FontSize = 11.5, FontWeight = FontWeights.Bold });
            header.Children.Add(new TextBlock { Text = L.T("Ayarlar", "Settings"), Foreground = Brushes.White, FontSize = 23, FontWeight = FontWeights.Black, Margin = new Thickness(0, 2, 0, 10) });
            var tabBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            string[] tabNames = new string[] {
                L.T("🚀 Launcher", "🚀 Launcher"),
                L.T("⚔ Oto Sistem", "⚔ Auto System"),
                L.T("🌦 Ortam & Grafik", "🌦 World & Graphics"),
                L.T("🖥 Ekran", "🖥 Display"),
                L.T("📣 Hızlı Chat & Alarm", "📣 Quick Chat & Alerts"),
                L.T("🎙 Ses", "🎙 Voice"),
            };
            // Tab buttons are stored by index in _settingsTabBtns, which must have at least six
            // slots, the same count as _settingsPanels.
            for (int i = 0; i < tabNames.Length; i++)
            {
                // A for-loop variable is shared by all iterations. Without this copy, every
                // button's handler would see i == 6 and SwitchSettingsTab would clamp that to tab
                // 0.
                int idx = i;
                var tabBtn = new Button
                {
                    Content = tabNames[i],
                    Height = 32,
                    Padding = new Thickness(14, 0, 14, 0),
                    Margin = new Thickness(0, 0, 6, 6),
                    Background = new SolidColorBrush(Color.FromArgb(210, 22, 18, 20)),
                    Foreground = BrushHex("#D4D4D8"),
                    BorderBrush = BrushHex("#3E2F22"),
                    BorderThickness = new Thickness(1.5),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Cursor = Cursors.Hand,
                    Template = MakeRoundedTemplate(16, true),
                };
                tabBtn.Click += (s, e) => SwitchSettingsTab(idx);
                _settingsTabBtns[i] = tabBtn;
                tabBar.Children.Add(tabBtn);
            }
            header.Children.Add(tabBar);
            // The warning starts hidden; SwitchSettingsTab shows it when the game process is
            // found.
            _settingsGameWarn = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(220, 60, 36, 10)),
                BorderBrush = BrushHex("#D97706"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    Text = L.T(
                        "⚠ Oyun şu an açık. Oyun ayarlarını kapanırken kendisi kaydeder; buradaki değişiklikler bir sonraki girişte geçerli olur. Ekran/çözünürlük ayarları oyun kapalıyken düzenlenebilir.",
                        "⚠ The game is running. It saves its own settings on exit; changes made here take effect on your next login. Display/resolution can be edited while the game is closed."),
                    Foreground = BrushHex("#FDE68A"),
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                },
            };
            header.Children.Add(_settingsGameWarn);
            root.Children.Add(header);

            var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            var resetBtn = MakeSecondaryButton(L.T("Bu sekmeyi varsayılana döndür", "Reset this tab to defaults"));
            resetBtn.Width = 230;
            resetBtn.Height = 32;
            DockPanel.SetDock(resetBtn, Dock.Right);
            // The tab is read when the button is clicked, so the reset applies to whichever tab is
            // showing then.
            resetBtn.Click += (s, e) => ResetSettingsTab(_settingsTab);
            footer.Children.Add(resetBtn);
            // This starting hint stays until the first write replaces it through
            // MarkSettingsSaved.
            _settingsStatusLbl = new TextBlock
            {
                Text = L.T("Değişiklikler anında setting\\PeldaVanHud.ini dosyasına kaydedilir.", "Changes are saved instantly to setting\\PeldaVanHud.ini."),
                Foreground = BrushHex("#9CA3AF"),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            footer.Children.Add(_settingsStatusLbl);
            root.Children.Add(footer);

            // All six scroll-wrapped panels share one Grid cell and overlap, and only visibility
            // decides which one shows. The index order here matches the tab-name order and the
            // case numbers in ResetSettingsTab.
            var panelHost = new Grid();
            _settingsPanels[0] = WrapScroll(BuildSettingsLauncherTab());
            _settingsPanels[1] = WrapScroll(BuildSettingsAutoTab());
            _settingsPanels[2] = WrapScroll(BuildSettingsWorldTab());
            _settingsPanels[3] = WrapScroll(BuildSettingsDisplayTab());
            _settingsPanels[4] = WrapScroll(BuildSettingsChatTab());
            _settingsPanels[5] = WrapScroll(BuildSettingsVoiceTab());
            foreach (var panel in _settingsPanels) panelHost.Children.Add(panel);
            root.Children.Add(panelHost);

            // Cleared only after every tab is built, so the initial control values do not trigger
            // writes or status changes.
            _settingsLoading = false;
            // Shows the last selected tab again, which also paints the tab buttons and updates the
            // warning.
            SwitchSettingsTab(_settingsTab);
            return root;
        }

        /// <summary>
        /// Puts a tab's content in a vertical scroller, with 6px of right padding to keep the
        /// scrollbar off the content.
        /// </summary>
        private UIElement WrapScroll(UIElement content)
        {
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = content,
                Padding = new Thickness(0, 0, 6, 0),
            };
        }

        /// <summary>
        /// Makes one panel visible, paints its tab button as active and repaints the others, and
        /// shows or hides the running-game warning.
        /// </summary>
        private void SwitchSettingsTab(int idx)
        {
            // An out-of-range index falls back to tab 0 and is also stored, so _settingsTab always
            // holds a valid index afterwards.
            if (idx < 0 || idx >= _settingsPanels.Length) idx = 0;
            _settingsTab = idx;
            for (int i = 0; i < _settingsPanels.Length; i++)
            {
                // Null checks allow this to run when some panels or buttons have not been created.
                if (_settingsPanels[i] != null) _settingsPanels[i].Visibility = i == idx ? Visibility.Visible : Visibility.Collapsed;
                if (_settingsTabBtns[i] != null)
                {
                    bool active = i == idx;
                    _settingsTabBtns[i].Background = active ? (Brush)new LinearGradientBrush(Hex("#9E141B"), Hex("#5A0D12"), new Point(0, 0), new Point(1, 1))
                        : (Brush)new SolidColorBrush(Color.FromArgb(210, 22, 18, 20));
                    _settingsTabBtns[i].BorderBrush = active ? BrushHex("#F1CC7E") : BrushHex("#3E2F22");
                    _settingsTabBtns[i].Foreground = active ? BrushHex("#FDE68A") : BrushHex("#D4D4D8");
                }
            }
            if (_settingsGameWarn != null)
            {
                // The game process is checked again on each switch, so the warning reflects the
                // state at switch time and not later.
                bool gameRunning = Process.GetProcessesByName("zenvevex_client").Length > 0;
                _settingsGameWarn.Visibility = gameRunning ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// After a Yes confirmation, writes the defaults for tabs 1 to 5. Tab 0 and any other index
        /// write nothing, but they still rebuild and show the toast. Fields mirrored in memory,
        /// such as _wideZoom, _ultraHd and the voice fields, are set along with their INI keys.
        /// </summary>
        private void ResetSettingsTab(int idx)
        {
            if (MessageBox.Show(this, L.T("Bu sekmedeki ayarlar varsayılana döndürülsün mü?", "Reset the settings on this tab to defaults?"),
                    "UXROAD", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            switch (idx)
            {
                case 1:
                    HudSet("StatMode", 0);
                    HudSet("AutoMastery", 0);
                    // An empty string is stored, so the key stays in the file with no value.
                    HudSetStr("SelectedMasteries", "");
                    HudSet("AutoZerk", 0);
                    HudSet("AutoPotInv", 0);
                    HudSet("AutoPotThreshold", 80);
                    HudSet("TargetHp", 1);
                    HudSet("AutoReconnect", 1);
                    // _wideZoom is updated together with its key, because the INI write alone does
                    // not change the field.
                    HudSet("WideZoom", 1); _wideZoom = true;
                    break;
                case 2:
                    HudSet("WeatherMode", 0);
                    HudSet("TimeMode", 0);
                    HudSet("NoFog", 0);
                    HudSet("CamNoClip", 0);
                    HudSet("UltraHD", 1); _ultraHd = true;
                    HudSet("ShaderPreset", 0);
                    break;
                case 3:
                    HudSet("MonitorIndex", 0);
                    break;
                case 4:
                    HudSet("ChatChannel", 0);
                    HudSet("ChatSlot", 0);
                    HudSet("AutoChatIntervalSec", 20);
                    HudSet("AlertEnabled", 1);
                    // Passing null as the value makes WritePrivateProfileString delete the key, so
                    // later reads fall back to their defaults. These deletes do not go through
                    // HudSet, so they do not update the status label themselves.
                    WritePrivateProfileStringW("PeldaVanHud", "ChatMsg1", null, _iniPath);
                    WritePrivateProfileStringW("PeldaVanHud", "ChatMsg2", null, _iniPath);
                    WritePrivateProfileStringW("PeldaVanHud", "ChatMsg3", null, _iniPath);
                    break;
                case 5:
                    // The voice defaults live in fields, and SaveVoiceSettings is what persists
                    // them. The push-to-talk key is stored as the virtual-key code 0x56, and the
                    // master volume as 100.
                    _voiceEnabled = true; _voiceSelfMute = false; _voicePtt = true; _voicePttVk = 0x56; _voiceMasterVol = 100;
                    SaveVoiceSettings();
                    break;
            }
            // The current tab is saved before the rebuild and selected again afterwards, so the
            // user stays on the tab that was just reset.
            int keep = _settingsTab;
            RebuildUiForLanguage();
            SwitchSettingsTab(keep);
            ShowToast(L.T("Varsayılan ayarlar yüklendi.", "Defaults restored."));
        }

        /// <summary>
        /// Adds a bordered card to parent with a gold title and an optional grey subtitle, and
        /// returns the card. Callers get the card's inner StackPanel through SectionBody to add
        /// their controls under the titles.
        /// </summary>
        private Border MakeSettingsSection(StackPanel parent, string title, string subtitle)
        {
            var card = MakeGlassCard();
            card.BorderThickness = new Thickness(1.5);
            card.BorderBrush = new LinearGradientBrush(Hex("#5C4828"), Hex("#4A1517"), new Point(0, 0), new Point(1, 1));
            card.Padding = new Thickness(16, 12, 16, 12);
            card.Margin = new Thickness(0, 0, 0, 10);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, Foreground = BrushHex("#F1CC7E"), FontSize = 12.5, FontWeight = FontWeights.ExtraBold });
            if (!string.IsNullOrEmpty(subtitle))
                stack.Children.Add(new TextBlock { Text = subtitle, Foreground = BrushHex("#8E929E"), FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 6) });
            card.Child = stack;
            parent.Children.Add(card);
            return card;
        }

        /// <summary>
        /// Only cards whose Child is a StackPanel, such as those made by MakeSettingsSection, can
        /// be passed here; any other child makes the cast throw InvalidCastException.
        /// </summary>
        private StackPanel SectionBody(Border card) { return (StackPanel)card.Child; }

        /// <summary>
        /// Adds a checkbox bound to an integer HUD key, where non-zero means checked. Toggling it
        /// writes 1 or 0 and then calls the optional after callback with the new state.
        /// </summary>
        private CheckBox AddHudToggle(StackPanel parent, string text, string key, int def = 0, Action<bool> after = null)
        {
            // The starting state is read from the INI before the handlers are attached, so setting
            // it causes no write.
            var chk = MakeCheckBox(text, HudInt(key, def) != 0);
            // The same handler serves both Checked and Unchecked, and it skips everything while
            // the page is loading.
            RoutedEventHandler fire = (s, e) =>
            {
                if (_settingsLoading) return;
                bool on = chk.IsChecked == true;
                HudSet(key, on ? 1 : 0);
                if (after != null) after(on);
            };
            chk.Checked += fire;
            chk.Unchecked += fire;
            parent.Children.Add(chk);
            return chk;
        }

        /// <summary>
        /// Builds a row of single-choice buttons. options and values are parallel arrays, and
        /// values needs at least options.Length entries. Clicking a button highlights it and passes
        /// its value to onPick; the caller's onPick does the saving.
        /// </summary>
        private WrapPanel AddChoiceRow(StackPanel parent, string label, string[] options, int[] values, int current, Action<int> onPick)
        {
            if (!string.IsNullOrEmpty(label)) parent.Children.Add(MakeFieldLabel(label));
            var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
            var btns = new List<Button>();
            for (int i = 0; i < options.Length; i++)
            {
                // Each button's value is kept in its Tag and compared again in paint and in the
                // click handler.
                int val = values[i];
                var b = new Button
                {
                    Content = options[i],
                    Height = 30,
                    Padding = new Thickness(12, 0, 12, 0),
                    Margin = new Thickness(0, 0, 6, 6),
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    BorderThickness = new Thickness(1.5),
                    Cursor = Cursors.Hand,
                    Tag = val,
                    Template = MakeRoundedTemplate(7, true),
                };
                btns.Add(b);
                row.Children.Add(b);
            }
            // Highlights every button whose Tag equals sel. If sel matches none of them, no button
            // is highlighted; if values repeat, all matching buttons light up.
            Action<int> paint = sel =>
            {
                foreach (var b in btns)
                {
                    bool on = (int)b.Tag == sel;
                    b.Background = on ? (Brush)new LinearGradientBrush(Hex("#B91C1C"), Hex("#7A1015"), new Point(0, 0), new Point(1, 1))
                        : (Brush)BrushHex("#1B1C24");
                    b.Foreground = on ? Brushes.White : BrushHex("#D4D4D8");
                    b.BorderBrush = on ? BrushHex("#F1CC7E") : BrushHex("#3E362A");
                }
            };
            foreach (var b in btns)
            {
                var btn = b;
                // The highlight is updated before onPick runs. onPick is called even when the user
                // clicks the value that is already selected.
                btn.Click += (s, e) => { int v = (int)btn.Tag; paint(v); onPick(v); };
            }
            // Paints the starting selection without calling onPick, so building the row writes
            // nothing.
            paint(current);
            parent.Children.Add(row);
            return row;
        }
    }
}
