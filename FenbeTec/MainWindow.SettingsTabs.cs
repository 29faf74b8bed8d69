/*
 * Builds the content of four settings tabs as WPF element trees and returns each one to its
 * caller. Most controls write their change at once: to the per-user Windows Run key, to the
 * launcher INI through WritePrivateProfileStringA, through the Hud helpers, or into the game's
 * SROptionSet.dat. Several checkbox and combo handlers check the shared _settingsLoading flag, so
 * state set by code is not written back. Each builder reads stored values once while it builds, so
 * a tab shows the state as of its construction, which is why the preset buttons rebuild the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using Screen = System.Windows.Forms.Screen;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        // ---- Settings window UI content ----
        private UIElement BuildSettingsLauncherTab()
        {
            // Nothing is added to outer directly; sections reach it only through the parent passed
            // to MakeSettingsSection.
            StackPanel outer = new StackPanel();
            Border startupSection = MakeSettingsSection(outer, L.T("UX ROAD BAŞLANGIÇ AYARLARI", "UX ROAD STARTUP SETTINGS"),
                L.T("Windows açılışında UX Road’un otomatik başlamasını seç.", "Choose whether UX Road starts with Windows."));
            StackPanel startup = SectionBody(startupSection);
            var startChk = MakeCheckBox(L.T("Windows açılışında UX Road’u başlat", "Start UX Road when Windows starts"), _startWithWindows);
            // Handles both Checked and Unchecked and reads the box's state rather than the event
            // kind. The path of the executing assembly is stored in quotes under the value name
            // ZENVEVEX, so a path with spaces stays one argument. _startWithWindows and the saved
            // mark change only after the registry calls return without throwing; an exception
            // leaves the field as it was and shows a toast instead.
            RoutedEventHandler applyStart = (s, e) =>
            {
                // Skips the write whenever _settingsLoading is set, so state pushed into the box
                // by code does not touch the registry.
                if (_settingsLoading)
                {
                    return;
                }
                bool on = startChk.IsChecked == true;
                try
                {
                    using (Microsoft.Win32.RegistryKey run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        if (run != null)
                        {
                            if (on)
                            {
                                run.SetValue("ZENVEVEX", "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\"");
                            }
                            else
                            {
                                // Passing false makes the delete a no-op when the value is already
                                // absent, instead of throwing.
                                run.DeleteValue("ZENVEVEX", false);
                            }
                        }
                    }
                    _startWithWindows = on;
                    MarkSettingsSaved();
                }
                catch
                {
                    ShowToast(L.T("Başlangıç ayarı değiştirilemedi.", "Could not change the startup setting."));
                }
            };
            startChk.Checked += applyStart;
            startChk.Unchecked += applyStart;
            startup.Children.Add(startChk);

            var autoUpdChk = MakeCheckBox(L.T("Yeni güncellemeleri otomatik indir ve uygula (arka planda)", "Download and apply new updates automatically (in background)"), _autoUpdate);
            // The INI value is the string 1 or 0 under the Launcher section, and _autoUpdate
            // follows the box on every change made outside loading.
            RoutedEventHandler applyAutoUpd = (s, e) =>
            {
                if (_settingsLoading)
                {
                    return;
                }
                _autoUpdate = (autoUpdChk.IsChecked == true);
                WritePrivateProfileStringA("Launcher", "AutoUpdate", _autoUpdate ? "1" : "0", _iniPath);
                MarkSettingsSaved();
            };
            autoUpdChk.Checked += applyAutoUpd;
            autoUpdChk.Unchecked += applyAutoUpd;
            startup.Children.Add(autoUpdChk);

            AddHudToggle(startup, L.T("Bağlantı koparsa oyunda otomatik yeniden bağlan", "Auto-reconnect in game when the connection drops"), "AutoReconnect", 1);

            // ---- DİL (TR/EN) ----------------------------
            Border langSection = MakeSettingsSection(outer, L.T("DİL", "LANGUAGE"), L.T("Launcher anında değişir; oyun dili bir sonraki girişte uygulanır.", "The launcher switches instantly; the game language applies on your next login."));
            StackPanel lang = SectionBody(langSection);
            string[] langVals = { "TR  Türkçe", "EN  English" };
            // Values 0 and 1 map to TR and EN, and the starting entry comes from L.IsEn. The
            // callback passes true to OnLanguageSelected only when TR (0) is picked.
            AddChoiceRow(lang, null, langVals, new[] { 0, 1 }, L.IsEn ? 1 : 0, v => OnLanguageSelected(v == 0));

            // Bölgesel server: üstte seçili sunucu gösterilir; "Sunucu listesi"
            // satırından tüm liste açılıp sunucu elle seçilebilir.
            Border regionSection = MakeSettingsSection(outer, L.T("BÖLGESEL SUNUCU", "REGIONAL SERVER"),
                L.T("Varsayılan olarak konumuna en yakın / en düşük gecikmeli sunucu otomatik seçilir.", "By default the server nearest to you / with the lowest latency is picked automatically."));
            StackPanel region = SectionBody(regionSection);
            // Composed once when the tab is built. Example: a server with PingMs 42 that is not
            // yet measured shows "Selected: <name>  (~42 ms)  •  Automatic". The tilde marks an
            // unmeasured ping, a negative PingMs drops the bracket entirely, and with no server
            // only "-" comes before the mode.
            region.Children.Add(new TextBlock
            {
                Text = (_selectedServer != null ? L.T("Seçili: ", "Selected: ") + ServerDisplayName(_selectedServer) + (_selectedServer.PingMs >= 0 ? "  (" + (_selectedServer.PingMeasured ? "" : "~") + _selectedServer.PingMs + " ms)" : "") : "-") + "  •  " + (_serverManual ? L.T("Elle seçildi", "Manual") : L.T("Otomatik", "Automatic")),
                Foreground = BrushHex("#E4E4E7"),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 8)
            });
            WrapPanel regionRow = new WrapPanel();
            Button regionAuto = MakeSecondaryButton(L.T("★ Otomatik seç (en düşük ms)", "★ Auto pick (lowest ms)"));
            regionAuto.Width = 220;
            regionAuto.Margin = new Thickness(0, 0, 8, 0);
            // Clears the manual flag in memory and persists ServerManual=0 before recomputing, so
            // the automatic choice holds in both places. The chip is refreshed only after the
            // metrics are recomputed.
            regionAuto.Click += (s, e) =>
            {
                _serverManual = false;
                WritePrivateProfileStringA("Launcher", "ServerManual", "0", _iniPath);
                RecomputeServerMetrics();
                RefreshServerChipUi();
                MarkSettingsSaved();
            };
            Button regionList = MakeSecondaryButton(L.T("Sunucu listesini aç", "Open server list"));
            regionList.Width = 170;
            // Order matters here. The centre page switches to page 0 and the list items are
            // rebuilt before the popup becomes visible. A fresh ping measurement is then started
            // without being awaited.
            regionList.Click += (s, e) =>
            {
                SwitchCenterPage(0);
                RebuildServerListItems();
                _serverListPopup.Visibility = Visibility.Visible;
                // Re-measure ping each time the list is opened.
                StartRegionDetectionAsync();
            };
            regionRow.Children.Add(regionAuto);
            regionRow.Children.Add(regionList);
            region.Children.Add(regionRow);

            // ---- VİDEO & SES --------------------------------------------------
            Border videoSection = MakeSettingsSection(outer, L.T("ARKA PLAN VİDEOSU & GÜNCELLEME", "BACKGROUND VIDEO & UPDATES"), null);
            StackPanel video = SectionBody(videoSection);
            WrapPanel dashRow = new WrapPanel();
            Button muteBtn = MakeSecondaryButton(L.T("Video Sesi Aç / Kapat", "Video Sound On / Off"));
            muteBtn.Width = 190;
            muteBtn.Margin = new Thickness(0, 0, 8, 0);
            // Reuses the existing OnToggleMute handler directly as the Click handler.
            muteBtn.Click += OnToggleMute;
            Button updBtn = MakeSecondaryButton(L.T("Güncellemeleri Denetle", "Check for Updates"));
            updBtn.Width = 190;
            updBtn.Margin = new Thickness(0, 0, 8, 0);
            // Starts the patch check with false and does not wait for it.
            updBtn.Click += (s, e) => StartPatchCheckAsync(false);
            Button backupBtn = MakeSecondaryButton(L.T("Ayarları Yedekle", "Back Up Settings"));
            backupBtn.Width = 170;
            backupBtn.Click += (s, e) => BackupSettings();
            dashRow.Children.Add(muteBtn);
            dashRow.Children.Add(updBtn);
            dashRow.Children.Add(backupBtn);
            video.Children.Add(dashRow);

            return outer;
        }

        /// <summary>
        /// Builds the helper tab under a warning card. Every value here is stored through the Hud
        /// helpers under the key named in each call.
        /// </summary>
        private UIElement BuildSettingsAutoTab()
        {
            StackPanel root = new StackPanel();

            // Sorumluluk reddi — kırmızı uyarı kartı (üstte)
            Border disclaimer = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(225, 68, 18, 22)),
                BorderBrush = BrushHex("#DC2626"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 10)
            };
            StackPanel disclaimerStack = new StackPanel();
            disclaimerStack.Children.Add(new TextBlock { Text = L.T("⚠ SORUMLULUK BİLDİRİMİ", "⚠ USER RESPONSIBILITY NOTICE"), Foreground = BrushHex("#FCA5A5"), FontSize = 12, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(0, 0, 0, 3) });
            disclaimerStack.Children.Add(new TextBlock { Text = L.T("Bu alandaki tüm işlemler tamamen kullanıcı sorumluluğundadır. Kullanıcı bu alanı yürütürken tüm yükümlülükleri kabul etmiş sayılmaktadır; bu durumdan dolayı oluşturulan raporların göz ardı edileceğini unutmayın.", "All actions in this area are strictly the user's responsibility. By using this section, the user is deemed to have accepted all liabilities; please note that any reports created as a result of this will be ignored."), Foreground = BrushHex("#FDE68A"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
            disclaimer.Child = disclaimerStack;
            root.Children.Add(disclaimer);

            // ---- OTO STAT ----
            Border statSection = MakeSettingsSection(root, L.T("OTO STAT (MAKS. SEVİYE)", "AUTO STAT (MAX LEVEL)"), L.T("Yeni kazanılan stat puanları seçilen moda dağıtılır.", "Newly earned stat points go to the selected mode."));
            StackPanel stat = SectionBody(statSection);
            string[] statVals = { L.T("Kapalı", "Off"), "INT", "STR" };
            // Values 0, 1 and 2 mean Off, INT and STR. The presets below write 1 for INT builds
            // and 2 for STR builds under the same StatMode key.
            AddChoiceRow(stat, null, statVals, new[] { 0, 1, 2 }, HudInt("StatMode", 0), v => HudSet("StatMode", v));

            // ---- OTO MASTERY & SKILL ----
            Border masterySection = MakeSettingsSection(root, L.T("OTO MASTERY & SKILL", "AUTO MASTERY & SKILLS"),
                L.T("Seçili mastery dalları ve elle öğrenilmiş skiller sunucu sınırlarına göre otomatik yükseltilir.", "Selected mastery trees and manually learned skills level up automatically within server limits."));
            StackPanel mastery = SectionBody(masterySection);
            AddHudToggle(mastery, L.T("Oto Mastery & Skill aktif", "Auto Mastery & Skills enabled"), "AutoMastery", 0);

            HashSet<int> selected = new HashSet<int>();
            // Parses a stored list such as "257, 275,,x" by splitting on commas and spaces and
            // dropping empty pieces. "x" fails TryParse and is skipped, giving {257, 275}.
            // Repeated ids collapse in the HashSet.
            foreach (string tok in HudStrW("SelectedMasteries", "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int id;
                if (int.TryParse(tok, out id))
                    selected.Add(id);
            }
            // Maps each mastery id to its checkbox. An id listed in both arrays would keep only
            // the later EU checkbox here.
            Dictionary<int, CheckBox> chkMap = new Dictionary<int, CheckBox>();
            // Rebuilds the whole selection from every checkbox, not just the one that changed, so
            // the stored string matches the boxes at the time of the call. Ids are sorted as
            // strings: checked 275, 257 and 274 are stored as "257,274,275". Ids of equal length
            // end up in numeric order this way.
            Action saveMasteries = () =>
            {
                List<string> ids = new List<string>();
                foreach (KeyValuePair<int, CheckBox> kv in chkMap)
                {
                    if (kv.Value.IsChecked == true)
                        ids.Add(kv.Key.ToString(CultureInfo.InvariantCulture));   // InvariantCulture — virgül güvenli
                }
                ids.Sort(StringComparer.Ordinal);   // sıra standart
                HudSetStr("SelectedMasteries", string.Join(",", ids.ToArray()));
            };

            // Three columns: CH trees on the left, EU trees on the right, and a fixed 16-pixel
            // spacer between them.
            Grid masteryGrid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            masteryGrid.ColumnDefinitions.Add(new ColumnDefinition());
            masteryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            masteryGrid.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel chCol = new StackPanel();
            chCol.Children.Add(MakeFieldLabel(L.T("ÇİN (CH) DALLARI", "CHINESE (CH) TREES")));
            // CH labels come from parallel arrays indexed by i and follow the launcher language.
            // ChMasteryIds, ChMasteryNames and ChMasteryNamesEn must therefore share one order,
            // and each name array needs at least as many entries as there are ids. The EU loop
            // below uses EuMasteryNames in both languages.
            for (int i = 0; i < ChMasteryIds.Length; i++)
            {
                int masteryId = ChMasteryIds[i];
                CheckBox chk = MakeCheckBox(L.IsEn ? ChMasteryNamesEn[i] : ChMasteryNames[i], selected.Contains(masteryId));
                // Each box saves unless _settingsLoading is set. The preset buttons rely on this
                // to change many boxes with a single save.
                chk.Checked += (s, e) => { if (!_settingsLoading) saveMasteries(); };
                chk.Unchecked += (s, e) => { if (!_settingsLoading) saveMasteries(); };
                chkMap[masteryId] = chk;
                chCol.Children.Add(chk);
            }
            StackPanel euCol = new StackPanel();
            euCol.Children.Add(MakeFieldLabel(L.T("AVRUPA (EU) DALLARI", "EUROPEAN (EU) TREES")));
            for (int i = 0; i < EuMasteryIds.Length; i++)
            {
                int masteryId = EuMasteryIds[i];
                CheckBox chk = MakeCheckBox(EuMasteryNames[i], selected.Contains(masteryId));
                chk.Checked += (s, e) => { if (!_settingsLoading) saveMasteries(); };
                chk.Unchecked += (s, e) => { if (!_settingsLoading) saveMasteries(); };
                chkMap[masteryId] = chk;
                euCol.Children.Add(chk);
            }
            Grid.SetColumn(chCol, 0);
            Grid.SetColumn(euCol, 2);
            masteryGrid.Children.Add(chCol);
            masteryGrid.Children.Add(euCol);
            mastery.Children.Add(masteryGrid);

            // Hızlı build presetleri — tek tık: mastery seçimlerini + stat modunu uygular
            mastery.Children.Add(MakeFieldLabel(L.T("HIZLI BUILD (TEK TIKLA – OYUNDAKİ İLE AYNI)", "QUICK BUILD (ONE CLICK – SAME AS IN GAME)")));
            WrapPanel presets = new WrapPanel();
            // Each call builds one button whose click handler captures that call's name, stat mode
            // and id list.
            Action<string, int, int[]> preset = (name, statMode, ids) =>
            {
                Button presetBtn = MakeSecondaryButton(name);
                presetBtn.Padding = new Thickness(12, 0, 12, 0);
                presetBtn.Margin = new Thickness(0, 0, 6, 6);
                presetBtn.Click += (s, e) =>
                {
                    // Raising _settingsLoading around the bulk update stops each box from saving
                    // once per change; saveMasteries then writes the final set once. Example:
                    // "Blade STR" checks 257, 275 and 274, clears every other box, stores
                    // "257,274,275", sets StatMode to 2 (STR) and turns AutoMastery on.
                    _settingsLoading = true;
                    foreach (KeyValuePair<int, CheckBox> kv in chkMap)
                        kv.Value.IsChecked = Array.IndexOf(ids, kv.Key) >= 0;
                    _settingsLoading = false;
                    saveMasteries();
                    HudSet("StatMode", statMode);
                    HudSet("AutoMastery", 1);
                    // _settingsTab is read before the rebuild and passed to SwitchSettingsTab
                    // afterwards, so the same tab is reopened once the controls are rebuilt.
                    int tab = _settingsTab;
                    RebuildUiForLanguage();   // UI'ı baştan kur: seçimler hemen görünsün
                    SwitchSettingsTab(tab);
                    ShowToast(L.T("Build uygulandı: ", "Build applied: ") + name);
                };
                presets.Children.Add(presetBtn);
            };
            preset("Blade STR", 2, new[] { 257, 275, 274 });
            preset("Glaive STR", 2, new[] { 258, 275, 274 });
            preset("Bow STR", 2, new[] { 259, 275, 274 });
            preset("Nuker INT", 1, new[] { 257, 273, 274, 275 });
            preset("EU Wiz/Cler INT", 1, new[] { 514, 518 });
            preset("EU War/Cler STR", 2, new[] { 513, 518 });
            preset("EU Rog/Bard STR", 2, new[] { 515, 517 });
            preset("EU Lock/Cler INT", 1, new[] { 516, 518 });
            mastery.Children.Add(presets);

            // ---- SAVAŞ ----
            Border combatSection = MakeSettingsSection(root, L.T("SAVAŞ YARDIMCILARI", "COMBAT HELPERS"), null);
            StackPanel combat = SectionBody(combatSection);
            AddHudToggle(combat, L.T("Oto Berserk (5 Orb dolunca)", "Auto Berserk (at 5 orbs)"), "AutoZerk");
            AddHudToggle(combat, L.T("Hedefin can yüzdesini göster", "Show target HP percentage"), "TargetHp", 1);

            // Oto HP/MP çantadaki iksirlerle
            AddHudToggle(combat, L.T("Oto HP/MP (çantadaki iksirlerle)", "Auto HP/MP (from bag potions)"), "AutoPotInv");
            // The stored value is normalised first, so a value outside 70, 80 and 90 selects 80 in
            // the row.
            AddChoiceRow(combat, L.T("İKSİR EŞİĞİ", "POTION THRESHOLD"), new[] { "%70", "%80", "%90" }, new[] { 70, 80, 90 }, NormalizePot(HudInt("AutoPotThreshold", 80)),
                v => HudSet("AutoPotThreshold", v));

            // Geniş görüş: kamera 3 kat uzaklaşır.
            AddHudToggle(combat, L.T("Geniş kamera açısı (x3 uzaklaşma)", "Wide camera (x3 zoom out)"), "WideZoom", 1, v => _wideZoom = v);

            return root;
        }

        /// <summary>
        /// Limits a stored potion threshold to the three offered values. 70, 80 and 90 pass
        /// through; anything else, such as 75, 0 or 100, becomes 80.
        /// </summary>
        private static int NormalizePot(int v) { return (v == 70 || v == 80 || v == 90) ? v : 80; }

        private UIElement BuildSettingsWorldTab()
        {
            StackPanel root = new StackPanel();

            // ---- HAVA DURUMU ----
            Border weatherSection = MakeSettingsSection(root, L.T("HAVA DURUMU", "WEATHER"), L.T("Sadece senin ekranında görünür.", "Only visible on your screen."));
            StackPanel weather = SectionBody(weatherSection);
            string[] weatherVals = { L.T("Normal", "Normal"), L.T("☀ Güneşli", "☀ Clear"), L.T("🌧 Yağmur", "🌧 Rain"), L.T("❄ Kar", "❄ Snow") };
            // The index and the stored value are the same number (0–3), so the order of the labels
            // fixes what each stored WeatherMode means. The time row below follows the same rule.
            AddChoiceRow(weather, null, weatherVals, new[] { 0, 1, 2, 3 }, HudInt("WeatherMode", 0), v => HudSet("WeatherMode", v));

            // ---- ZAMAN & IŞIK ----
            Border timeSection = MakeSettingsSection(root, L.T("ZAMAN & IŞIK", "TIME & LIGHTING"), null);
            StackPanel time = SectionBody(timeSection);
            string[] timeVals = { L.T("Normal", "Normal"), L.T("Gündüz", "Day"), L.T("Akşam", "Dusk"), L.T("Gece", "Night") };
            AddChoiceRow(time, null, timeVals, new[] { 0, 1, 2, 3 }, HudInt("TimeMode", 0), v => HudSet("TimeMode", v));

            // ---- GÖRÜŞ, KAMERA & SHADER ----
            Border viewSection = MakeSettingsSection(root, L.T("GÖRÜŞ, KAMERA & SHADER", "VIEW, CAMERA & SHADER"), null);
            StackPanel view = SectionBody(viewSection);
            AddHudToggle(view, L.T("Sisi kapat (uzak görüş)", "Remove fog (long sight)"), "NoFog");
            AddHudToggle(view, L.T("Kamera duvar geçişi (NoClip)", "Camera passes through walls (NoClip)"), "CamNoClip");

            // The control returned by AddHudToggle is kept in _setUltraHdChk, and the extra
            // delegate copies each new value into _ultraHd.
            _setUltraHdChk = AddHudToggle(view, L.T("UltraHD DX9 (AF 16x filtreleme + sinematik shader)", "UltraHD DX9 (16x AF + cinematic shader)"), "UltraHD", 1,
                v => _ultraHd = v);

            string[] shaderVals = { L.T("⚔ Savaş HDR", "⚔ War HDR"), L.T("Canlı Atmosfer", "Vivid Mood"), L.T("Klasik SRO", "Classic SRO") };
            // Clamps the stored ShaderPreset into 0–2 before selecting it: 5 shows as 2 (Classic
            // SRO) and -1 as 0 (War HDR). The clamp affects only the initial selection, not the
            // stored value.
            AddChoiceRow(view, L.T("SHADER PROFİLİ", "SHADER PROFILE"), shaderVals, new[] { 0, 1, 2 }, Math.Max(0, Math.Min(2, HudInt("ShaderPreset", 0))), v => HudSet("ShaderPreset", v));

            return root;
        }

        // ---- EKRAN & ÇÖZÜNÜRLÜK sekmesi -------------------------------------------
        // Oyun süreci açıkken çözünürlük düzenlenemez (SROptionSet.dat oyun
        // kapalıyken değiştirilmelidir).
        private UIElement BuildSettingsDisplayTab()
        {
            StackPanel root = new StackPanel();
            // Sampled once while the tab is built. It disables the resolution combo and adds the
            // lock notice. The change handler checks again because the game may start after the
            // tab is built. GetProcessesByName takes the name without the .exe extension.
            bool gameRunning = Process.GetProcessesByName("zenvevex_client").Length > 0;

            Border monSection = MakeSettingsSection(root, L.T("MONİTÖR", "MONITOR"), L.T("Oyunun açılacağı ekran.", "The screen the game opens on."));
            StackPanel mon = SectionBody(monSection);
            ComboBox monCombo = new ComboBox { Height = 32, FontSize = 12, Margin = new Thickness(0, 2, 0, 4) };
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                Screen sc = screens[i];
                // Entries follow the order of Screen.AllScreens and use 1-based labels, such as
                // "2. Display  •  2560×1440". MonitorIndex stores the 0-based index.
                monCombo.Items.Add((i + 1) + ". " + L.T("Ekran", "Display") + "  •  " + sc.Bounds.Width + "×" + sc.Bounds.Height + (sc.Primary ? L.T("  (Ana ekran)", "  (Primary)") : ""));
            }
            int curMon = HudInt("MonitorIndex", 0);
            // A stored index that no screen backs, for example 2 when there are only two monitors,
            // falls back to 0. SelectedIndex is set before the handler is attached, so this
            // initial choice is not written back.
            monCombo.SelectedIndex = (curMon >= 0 && curMon < screens.Length) ? curMon : 0;
            monCombo.SelectionChanged += (s, e) =>
            {
                if (_settingsLoading || monCombo.SelectedIndex < 0)
                {
                    return;
                }
                HudSet("MonitorIndex", monCombo.SelectedIndex);
            };
            mon.Children.Add(monCombo);

            Border resSection = MakeSettingsSection(root, L.T("ÇÖZÜNÜRLÜK", "RESOLUTION"), L.T("setting\\SROptionSet.dat içine yazılır (ilk değişiklikte .launcher.bak yedeği alınır). Oyun kapalıyken değiştirin.", "Written to setting\\SROptionSet.dat (a .launcher.bak backup is made on first change). Change it while the game is closed."));
            StackPanel res = SectionBody(resSection);
            SrOptionFile opt = SrOptionFile.Load(Path.Combine(_settingDir, "SROptionSet.dat"));
            // If the file is not Valid or lacks key 503 or 504, the tab ends after the error text,
            // leaving only the monitor section.
            if (!opt.Valid || !opt.Has(503) || !opt.Has(504))
            {
                res.Children.Add(new TextBlock { Text = L.T("SROptionSet.dat bulunamadı veya tanınmayan biçimde. Oyunu bir kez açıp kapatın.", "SROptionSet.dat is missing or in an unknown format. Open and close the game once."), Foreground = BrushHex("#F87171"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
                return root;
            }
            // Key 503 holds the width and 504 the height, the same pair the change handler writes.
            int curW = opt.Get(503, 1920);
            int curH = opt.Get(504, 1080);
            // Sabit çözünürlük listesi; kayıtlı değer listede yoksa başa eklenir.
            List<int[]> resolutions = new List<int[]>
            {
                new[] {1024, 768}, new[] {1280, 720}, new[] {1280, 1024}, new[] {1366, 768},
                new[] {1440, 900}, new[] {1600, 900}, new[] {1680, 1050}, new[] {1920, 1080},
                new[] {1920, 1200}, new[] {2560, 1080}, new[] {2560, 1440}, new[] {3440, 1440},
                new[] {3840, 2160}
            };
            // Makes the stored size selectable. A custom 1600×1200 that is not in the list is
            // inserted at index 0 and becomes the selected entry; a listed size keeps its place.
            bool isListed = false;
            foreach (int[] r in resolutions)
            {
                if (r[0] == curW && r[1] == curH)
                {
                    isListed = true;
                }
            }
            if (!isListed)
            {
                resolutions.Insert(0, new[] { curW, curH });
            }
            ComboBox resCombo = new ComboBox { Height = 32, FontSize = 12, Margin = new Thickness(0, 2, 0, 4), IsEnabled = !gameRunning };
            // The width and height maxima are taken separately across all screens. With a
            // 1920×1080 monitor and a 1080×1920 monitor, the limit becomes 1920×1920. The "larger
            // than your screen" note is only a label, and such sizes can still be chosen.
            int maxW = 0;
            int maxH = 0;
            foreach (Screen sc in screens)
            {
                if (sc.Bounds.Width > maxW)
                {
                    maxW = sc.Bounds.Width;
                }
                if (sc.Bounds.Height > maxH)
                {
                    maxH = sc.Bounds.Height;
                }
            }
            // At most one entry can match, since the list values are distinct and the stored size
            // is added only when absent.
            int selRes = 0;
            for (int i = 0; i < resolutions.Count; i++)
            {
                int[] r = resolutions[i];
                bool fit = r[0] <= maxW && r[1] <= maxH;
                resCombo.Items.Add(r[0] + " × " + r[1] + (fit ? "" : L.T("  (ekranından büyük)", "  (larger than your screen)")));
                if (r[0] == curW && r[1] == curH)
                {
                    selRes = i;
                }
            }
            // Set before SelectionChanged is attached, so showing the current size does not
            // rewrite the file.
            resCombo.SelectedIndex = selRes;
            resCombo.SelectionChanged += (s, e) =>
            {
                if (_settingsLoading || resCombo.SelectedIndex < 0)
                {
                    return;
                }
                // Rechecks at change time, since the game may have started after the tab was built
                // and the file is meant to change only while the game is closed.
                if (Process.GetProcessesByName("zenvevex_client").Length > 0)
                {
                    ShowToast(L.T("Çözünürlük için önce oyunu kapatın.", "Close the game before changing resolution."));
                    return;
                }
                int[] pick = resolutions[resCombo.SelectedIndex];
                // Reloads from the same path instead of reusing opt, so the write starts from the
                // file's current contents. Width and height must both be set successfully, and the
                // && stops at the first failure. Save is attempted only when wOk holds.
                SrOptionFile freshOpt = SrOptionFile.Load(opt.Path);
                bool wOk = freshOpt.Valid && freshOpt.Set(503, pick[0]) && freshOpt.Set(504, pick[1]);
                // Keys 603 and 604 receive the same pair only if they already exist, and their Set
                // results are ignored. Example: picking 2560×1440 sets 503=2560 and 504=1440, plus
                // 603=2560 and 604=1440 where those keys exist.
                if (wOk && freshOpt.Has(603))
                {
                    freshOpt.Set(603, pick[0]);
                }
                if (wOk && freshOpt.Has(604))
                {
                    freshOpt.Set(604, pick[1]);
                }
                if (wOk && freshOpt.Save())
                {
                    MarkSettingsSaved();
                    ShowToast(L.T("Çözünürlük: ", "Resolution: ") + pick[0] + "×" + pick[1]);
                }
                else
                {
                    ShowToast(L.T("Çözünürlük kaydedilemedi.", "Could not save the resolution."));
                }
            };
            res.Children.Add(resCombo);
            // Added only when the game was running at build time; the notice does not appear or
            // disappear later without a rebuild.
            if (gameRunning)
            {
                res.Children.Add(new TextBlock { Text = L.T("Oyun açık – çözünürlük kilitli.", "Game running – resolution locked."), Foreground = BrushHex("#FBBF24"), FontSize = 11 });
            }
            return root;
        }
    }
}
