/*
 * Reads and writes the launcher's persisted state: voice and display options in an INI file
 * through the profile-string API, a plain UTF-8 friends list, and two files that each hold a
 * four-byte header followed by a DPAPI CurrentUser blob, one for the active session and one for
 * saved accounts. LoadState fills the fields that the Save methods later write back, and each save
 * uses the format its loader expects. The remaining members bring an existing game window to the
 * front, build the tray icon and its menu, rebuild the WPF tree on a language switch while keeping
 * page and video state, and create decorative brushes and layers whose animations start when they
 * are created and repeat forever.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using Drawing = System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using Forms = System.Windows.Forms;
using MsgBox = System.Windows.MessageBox;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Writes the voice fields back under the PeldaVanHud section, using the keys and
        /// encodings that LoadState reads, so that a save followed by a load gives the same values.
        /// </summary>
        private void SaveVoiceSettings()
        {
            // Booleans are stored as "1"/"0" because LoadState reads them with
            // GetPrivateProfileIntA and treats any non-zero value as true.
            WritePrivateProfileStringA("PeldaVanHud", "VoiceEnabled", _voiceEnabled ? "1" : "0", _iniPath);
            WritePrivateProfileStringA("PeldaVanHud", "VoiceSelfMute", _voiceSelfMute ? "1" : "0", _iniPath);
            WritePrivateProfileStringA("PeldaVanHud", "VoicePTT", _voicePtt ? "1" : "0", _iniPath);
            WritePrivateProfileStringA("PeldaVanHud", "VoicePttVk", _voicePttVk.ToString(), _iniPath);
            WritePrivateProfileStringA("PeldaVanHud", "VoiceMasterVol", _voiceMasterVol.ToString(), _iniPath);
            WritePrivateProfileStringA("PeldaVanHud", "VoiceInDev", _voiceInDev.ToString(), _iniPath);
            WritePrivateProfileStringA("PeldaVanHud", "VoiceOutDev", _voiceOutDev.ToString(), _iniPath);
            // Ses sunucusu: eski kalıntıları varsa temizle.
            WritePrivateProfileStringA("PeldaVanHud", "VoiceServerIp", null, _iniPath);
            WritePrivateProfileStringA("PeldaVanHud", "VoiceServerPort", null, _iniPath);
        }

        /// <summary>
        /// Writes one friend name per line; LoadState trims each line and skips blank ones. A write
        /// failure is swallowed, so the file on disk can lag behind _friends.
        /// </summary>
        private void SaveFriendsList()
        {
            try { File.WriteAllLines(_friendsPath, _friends.ToArray(), Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Fills the settings, friends, session and account fields from disk, with a fixed default
        /// for each missing INI key. Friends and accounts are appended to whatever the lists
        /// already hold. A missing, unreadable or undecryptable file leaves its fields unchanged.
        /// </summary>
        private void LoadState()
        {
            _ultraHd          = GetPrivateProfileIntA("PeldaVanHud", "UltraHD", 1, _iniPath) != 0;
            _wideZoom         = GetPrivateProfileIntA("PeldaVanHud", "WideZoom", 1, _iniPath) != 0;
            // Volume is clamped to 0..100 after reading, so a hand-edited value such as 250
            // becomes 100 and -5 becomes 0.
            _videoVolume      = GetPrivateProfileIntA("Launcher", "VideoVolume", 100, _iniPath);
            if (_videoVolume < 0) _videoVolume = 0;
            if (_videoVolume > 100) _videoVolume = 100;
            _videoMuted       = GetPrivateProfileIntA("Launcher", "VideoMuted", 0, _iniPath) != 0;
            _pendingLangApply = GetPrivateProfileIntA("PeldaVanHud", "PendingLangApply", 0, _iniPath) != 0;
            // The buffer holds 16 characters, so a longer stored value comes back truncated. Only
            // "en", ignoring case and surrounding spaces, selects English; any other value,
            // including an empty one, falls back to "tr".
            var langBuf = new StringBuilder(16);
            GetPrivateProfileStringA("PeldaVanHud", "Language", "tr", langBuf, 16, _iniPath);
            _gameLang = string.Equals(langBuf.ToString().Trim(), "en", StringComparison.OrdinalIgnoreCase) ? "en" : "tr";

            _voiceEnabled     = GetPrivateProfileIntA("PeldaVanHud", "VoiceEnabled", 1, _iniPath) != 0;
            _voiceSelfMute    = GetPrivateProfileIntA("PeldaVanHud", "VoiceSelfMute", 0, _iniPath) != 0;
            _voicePtt         = GetPrivateProfileIntA("PeldaVanHud", "VoicePTT", 1, _iniPath) != 0;
            // The push-to-talk key must lie in 1..254; 0, negative or larger stored values are
            // replaced by the default 0x56.
            _voicePttVk       = GetPrivateProfileIntA("PeldaVanHud", "VoicePttVk", 0x56, _iniPath);
            if (_voicePttVk <= 0 || _voicePttVk > 254) _voicePttVk = 0x56;
            _voiceMasterVol   = GetPrivateProfileIntA("PeldaVanHud", "VoiceMasterVol", 100, _iniPath);
            if (_voiceMasterVol < 0) _voiceMasterVol = 0;
            if (_voiceMasterVol > 100) _voiceMasterVol = 100;
            // Device indexes default to -1 when the key is absent and are not range-checked here.
            _voiceInDev       = GetPrivateProfileIntA("PeldaVanHud", "VoiceInDev", -1, _iniPath);
            _voiceOutDev      = GetPrivateProfileIntA("PeldaVanHud", "VoiceOutDev", -1, _iniPath);

            try
            {
                if (File.Exists(_friendsPath))
                {
                    string[] lines = File.ReadAllLines(_friendsPath, Encoding.UTF8);
                    _friends.Clear();
                    foreach (var line in lines)
                    {
                        var n = line.Trim();
                        if (!string.IsNullOrEmpty(n)) _friends.Add(n);
                    }
                }
            }
            catch { }

            // Saklı oturum — DPAPI (CurrentUser) ile çözülür; hata yutulur
            try
            {
                if (File.Exists(_sessionPath))
                {
                    var raw = File.ReadAllBytes(_sessionPath);
                    // The file must start with the "NOS1" header and carry at least one byte after
                    // it; otherwise it is ignored and the session fields keep their current
                    // values.
                    if (raw.Length > 4 && raw[0] == (byte)'N' && raw[1] == (byte)'O' && raw[2] == (byte)'S' && raw[3] == (byte)'1')
                    {
                        byte[] blob = new byte[raw.Length - 4];
                        Buffer.BlockCopy(raw, 4, blob, 0, blob.Length);
                        // Unprotect with CurrentUser scope only succeeds for the same Windows user
                        // who wrote the blob; any other user gets an exception, which the outer
                        // catch swallows.
                        byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(blob, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                        string combined = Encoding.UTF8.GetString(plain);
                        // Each line is key=value and is split at the first '=', so a value may
                        // itself contain '='. A line with no '=' or with an empty key is skipped,
                        // and unknown keys are ignored.
                        foreach (var line in combined.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var eq = line.IndexOf('=');
                            if (eq <= 0) continue;
                            var key = line.Substring(0, eq);
                            var value = line.Substring(eq + 1);
                            if (key == "id") _activeId = value;
                            else if (key == "pw") _activePw = value;
                            else if (key == "keep") _keepSession = value == "1";
                            else if (key == "autologin") _autoLoginInGame = value == "1";
                        }
                    }
                }
            }
            catch { }

            // Saklı hesaplar (launcher girişi için gösterilir). Şifreler DPAPI (CurrentUser) ile
            // şifreli tutulur.
            try
            {
                if (File.Exists(_accountsPath))
                {
                    byte[] raw = File.ReadAllBytes(_accountsPath);
                    // Same layout and UTF-8 text as the session file but with the "NOA1" header; a
                    // wrong header means no accounts are loaded.
                    if (raw.Length > 4 && raw[0] == (byte)'N' && raw[1] == (byte)'O' && raw[2] == (byte)'A' && raw[3] == (byte)'1')
                    {
                        byte[] blob = new byte[raw.Length - 4];
                        Buffer.BlockCopy(raw, 4, blob, 0, blob.Length);
                        byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(blob, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                        string contents = Encoding.UTF8.GetString(plain);
                        _accounts.Clear();
                        foreach (var line in contents.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // The Id is everything before the first tab and the password is the
                            // rest of the line. A line with no tab or a leading tab is dropped.
                            var tab = line.IndexOf('\t');
                            if (tab <= 0) continue;
                            _accounts.Add(new SavedAccount { Id = line.Substring(0, tab), Pw = line.Substring(tab + 1) });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the session in the format LoadState parses. Id and password come from the fields,
        /// while keep and autoLogin come from the arguments. File.Create truncates any existing
        /// file, and any failure is swallowed.
        /// </summary>
        private void SaveActiveSession(bool keep, bool autoLogin)
        {
            try
            {
                // For example, id "abc", pw "x", keep true and autoLogin false give
                // "id=abc\npw=x\nkeep=1\nautologin=0\n"; a null id or password is written as an
                // empty value.
                var combined = "id=" + (_activeId ?? "") + "\npw=" + (_activePw ?? "") + "\nkeep=" + (keep ? "1" : "0") + "\nautologin=" + (autoLogin ? "1" : "0") + "\n";
                var plain = Encoding.UTF8.GetBytes(combined);
                byte[] blob = System.Security.Cryptography.ProtectedData.Protect(plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                using (var fs = File.Create(_sessionPath))
                {
                    fs.Write(new byte[] { (byte)'N', (byte)'O', (byte)'S', (byte)'1' }, 0, 4);
                    fs.Write(blob, 0, blob.Length);
                }
            }
            catch { }
        }

        /// <summary>
        /// Oyun penceresini öne alır; isteğe bağlı çıkış bildirimini iletir.
        /// </summary>
        public static void FocusExistingWindow(bool withLogoutNotice)
        {
            try
            {
                // Looks up the game window by its exact title and tries a second spelling if the
                // first is not found; when neither exists, the method does nothing.
                IntPtr h = FindWindowW(null, "UX Road");
                if (h == IntPtr.Zero) h = FindWindowW(null, "UXROAD");
                if (h != IntPtr.Zero)
                {
                    // A minimized window is restored first, because bringing it to the foreground
                    // while it is iconic would leave it minimized.
                    if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
                    SetForegroundWindow(h);
                    // PostMessageW queues the message and returns without waiting, so the method
                    // does not know whether the game handled the notice.
                    if (withLogoutNotice)
                        PostMessageW(h, WM_APP_WAKE_ERR, new IntPtr(1), IntPtr.Zero);
                }
            }
            catch { }
        }

        /// <summary>
        /// Serializes accounts as Id, tab, password, newline, the layout LoadState splits on, then
        /// protects the whole text with DPAPI and writes it behind the "NOA1" header.
        /// </summary>
        private void SaveAccountsList()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var account in _accounts) sb.Append(account.Id).Append('\t').Append(account.Pw).Append('\n');
                var plain = Encoding.UTF8.GetBytes(sb.ToString());
                // CurrentUser: şifreler kullanıcı DPAPI'siyle saklanır
                byte[] blob = System.Security.Cryptography.ProtectedData.Protect(plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                using (var fs = File.Create(_accountsPath))
                {
                    fs.Write(new byte[] { (byte)'N', (byte)'O', (byte)'A', (byte)'1' }, 0, 4);
                    fs.Write(blob, 0, blob.Length);
                }
            }
            catch { }
        }

        /// <summary>
        /// The flag makes repeated calls harmless; subscribing twice would run each handler twice
        /// for every key press, mouse press or state change.
        /// </summary>
        private void HookWindowEventsOnce()
        {
            if (_windowEventsHooked) return;
            _windowEventsHooked = true;
            PreviewKeyDown += OnWindowPreviewKeyDown;
            PreviewMouseDown += OnWindowPreviewMouseDown;
            // Any state other than Minimized, including Normal and Maximized, resumes the video.
            StateChanged += (_, __) =>
            {
                if (WindowState == WindowState.Minimized) PauseVideoForHide();
                else ResumeVideoAfterShow();
            };
        }

        /// <summary>
        /// Sizes the window to the work area minus a 16-pixel margin, kept within 1100..1340 wide
        /// and 660..770 high.
        /// </summary>
        private void ApplyWindowSizeForScreen()
        {
            var wa = SystemParameters.WorkArea;
            // For example, a 1280 work-area width gives 1264; 1920 gives 1904, capped at 1340;
            // 1024 gives 1008, raised to the 1100 minimum, which is wider than that work area.
            double maxW = Math.Min(1340, Math.Max(1100, wa.Width - 16));
            double maxH = Math.Min(770, Math.Max(660, wa.Height - 16));
            // The half-pixel tolerance skips assignments that would change nothing, so no layout
            // pass is triggered when the size is already right.
            if (Math.Abs(Width - maxW) > 0.5) Width = maxW;
            if (Math.Abs(Height - maxH) > 0.5) Height = maxH;
            // Centering is only requested before the window loads, so later calls resize a visible
            // window without moving it.
            if (!IsLoaded) WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Picks the tray icon in order of preference: the embedded app.ico resource, then the
        /// executable's associated icon, then the stock application icon. The menu is built last
        /// because BuildTrayMenu returns early while _trayIcon is null.
        /// </summary>
        private void InitTrayIcon()
        {
            // Pencere logosuyla aynı simge — gömülü kaynak, yoksa exe ikonu
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var st = asm.GetManifestResourceStream("app.ico"))
                    if (st != null) _trayAppIcon = new Drawing.Icon(st);
                if (_trayAppIcon == null)
                    _trayAppIcon = Drawing.Icon.ExtractAssociatedIcon(asm.Location);
            }
            catch { }

            _trayIcon = new Forms.NotifyIcon
            {
                Text = "UX Road",
                Icon = _trayAppIcon ?? Drawing.SystemIcons.Application,
                Visible = true
            };
            _trayIcon.DoubleClick += (_, __) => RestoreFromTray();
            BuildTrayMenu();
        }

        /// <summary>Tepsi menüsü (dil değişince yeniden çağrılır).</summary>
        private void BuildTrayMenu()
        {
            if (_trayIcon == null) return;
            var menu = new Forms.ContextMenuStrip();
            // Menu text comes from L.T, so after a language switch BuildTrayMenu must be called
            // again for these labels to change.
            menu.Items.Add(L.T("UX Road’u Aç","Open UX Road"), null, (_, __) => RestoreFromTray());
            menu.Items.Add(L.T("Savaş Sohbeti","War Chat"), null, (_, __) =>
            {
                RestoreFromTray();
                // The action is queued on the dispatcher so it runs after RestoreFromTray, and
                // _keepSession is checked when it runs; without a kept session the window is only
                // restored.
                Dispatcher.BeginInvoke(new Action(() => { if (_keepSession) OpenChatWindow(null); }));
            });
            menu.Items.Add(L.T("Sesli Telsiz Merkezi","Voice Comms Center"),
                           null, (_, __) =>
            {
                RestoreFromTray();
                Dispatcher.BeginInvoke(new Action(() => { if (_keepSession) SwitchCenterPage(2); }));
            });
            menu.Items.Add(L.T("Oyun Ayarları","Game Settings"), null, (_, __) =>
            {
                RestoreFromTray();
                Dispatcher.BeginInvoke(new Action(() => { if (_keepSession) SwitchCenterPage(4); }));
            });
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(L.T("Çıkış","Exit"), null, (_, __) => Dispatcher.BeginInvoke(new Action(Close)));
            // The new menu is attached before the old one is disposed, so the icon never refers to
            // a disposed menu.
            var old = _trayIcon.ContextMenuStrip;
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.Text = "UX Road";
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Saves the chosen language and marks it as pending in the INI file, then updates the
        /// launcher at once and the game either now or at its next login.
        /// </summary>
        private void OnLanguageSelected(bool isTr)
        {
            var newLang = isTr ? "tr" : "en";
            // Checked before _gameLang is overwritten; selecting the language already active skips
            // the full UI rebuild but still rewrites the INI and shows the notice.
            var changed = !string.Equals(newLang, _gameLang, StringComparison.OrdinalIgnoreCase);

            _gameLang = newLang;
            L.Lang = newLang;
            _pendingLangApply = true;
            WritePrivateProfileStringA("PeldaVanHud", "Language", _gameLang, _iniPath);
            WritePrivateProfileStringA("PeldaVanHud", "PendingLangApply", "1", _iniPath);

            if (changed) RebuildUiForLanguage();
            RefreshLanguageButtons();

            // The game counts as running if any process named zenvevex_client exists; this decides
            // both the message shown and whether the pending language is applied now.
            bool isInGame = Process.GetProcessesByName("zenvevex_client").Length > 0;
            var msg = isInGame
                ? L.T("Launcher Türkçe oldu. Oyun dili bir sonraki girişte değişecek.",
                      "Launcher is now English. The game language changes on your next login.")
                : L.T("Launcher ve oyun dili Türkçe olarak ayarlandı.",
                      "Launcher and game language set to English.");
            if (_authLangNoteLbl != null) { _authLangNoteLbl.Text = msg; _authLangNoteLbl.Visibility = Visibility.Visible; }
            ShowToast(msg);

            // Oyun açık değilken hemen uygula.
            if (!isInGame)
                ThreadPool.QueueUserWorkItem(_ => ApplyPendingLanguageFromIniIfIdle());
        }

        /// <summary>
        /// Rebuilds the whole window in the new language. It saves the page, tabs, QR panel
        /// visibility and the playing video element before BuildWindow replaces the tree, then
        /// restores them and refreshes every state-driven control.
        /// </summary>
        private void RebuildUiForLanguage()
        {
            var page = _activePage;
            var socialTab = _activeSocialTab;
            var settingsTab = _settingsTab;
            bool qrOpen = _authQrPanel != null && _authQrPanel.Visibility == Visibility.Visible;
            // Mic testing and key capture are stopped first, because the controls they update are
            // replaced by BuildWindow.
            StopMicTest();
            _isCapturingKey = false;

            // Video host: mevcut video korunur; yeniden kurulumdan sonra yeni video
            // çıkarılıp eski video yeniden eklenir.
            var  vidElement = _video;
            // The video element is detached from its host first, since an element can only have
            // one visual parent and must be free before it can go into the rebuilt host.
            if (vidElement != null && _videoHost != null)
            {
                try { _videoHost.Children.Remove(vidElement); } catch { }
            }

            BuildTrayMenu();
            BuildWindow();

            if (vidElement != null && _videoHost != null)
            {
                try
                {
                    // Any video element created by BuildWindow is removed and the saved one is put
                    // back, so playback goes on without restarting. Index 0 places it beneath the
                    // host's other children.
                    if (_video != null) _videoHost.Children.Remove(_video);
                    _video = vidElement;
                    ApplyVideoAudio();
                    _videoHost.Children.Insert(0, _video);
                }
                catch { }
            }

            UpdatePhaseVisibility();
            RefreshVoiceControls();
            RefreshAudioControls();            RefreshLanguageButtons();
            // Restored from the saved copy because BuildWindow runs in between, and
            // SwitchSettingsTab below reads this field.
            _settingsTab = settingsTab;
            SwitchCenterPage(page);
            SwitchSocialTab(socialTab);
            SwitchAuthMode(qrOpen ? 1 : 0);
            SwitchSettingsTab(_settingsTab);
            RefreshServerChipUi();
            RefreshPatchLabelsFromState();
            RefreshPrimaryCtaState();
            RefreshReportListAsync();
            RefreshWarStatsStrip();
            RenderChatAll();
            RefreshChatBadges();
        }

        /// <summary>
        /// Each label is null-checked so the method is harmless before the auth panel exists. For
        /// example, _localVersion "7" shows as "v1.7".
        /// </summary>
        private void RefreshPatchLabelsFromState()
        {
            if (_authVersionLbl  != null) _authVersionLbl.Text = "v1." + _localVersion;
            if (_authPatchTopLbl != null) _authPatchTopLbl.Text = _hasPendingUpdate
                ? L.T("⬇ Güncelleme Mevcut (v", "⬇ Update Available (v") + _latestVersion + L.T(") • Yükle",") • Install")
                : L.T("Canlı Sürüm • v", "Live Release • v") + _localVersion;
            if (_authPatchPanel != null) _authPatchPanel.Visibility = _hasPendingUpdate ? Visibility.Visible : Visibility.Collapsed;
            if (_authPatchLbl != null) _authPatchLbl.Text = _hasPendingUpdate
                ? L.T("Güncelleme Mevcut (v", "Update Available (v") + _latestVersion + ")"
                : L.T("UX Road Güncel (v", "UX Road Up to Date (v") + _localVersion + ")";
        }

        /// <summary>
        /// Rotating gold/red gradient border brush that turns forever.
        /// reverse = counterclockwise rotation.
        /// </summary>
        internal static LinearGradientBrush MakeRotatingWarBorderBrush(
            double seconds,
            bool reverse,
            byte alpha = 255)
        {
            // Alpha varyantı
            Func<string, Color> withAlpha = hex =>
            {
                var color = Hex(hex);
                return Color.FromArgb(alpha, color.R, color.G, color.B);
            };
            // The center (0.5, 0.5) is in relative units, so the gradient turns about the middle
            // of whatever it fills, at any size.
            var rotate = new RotateTransform(0, 0.5, 0.5);
            // The first and last stops have the same color, so the gradient joins without a seam
            // as it turns. The withAlpha lambda applies the same alpha to every stop.
            var stops = new GradientStopCollection
            {
                new GradientStop(withAlpha("#F6D889"), 0.00),
                new GradientStop(withAlpha("#FF6B2B"), 0.20),
                new GradientStop(withAlpha("#C82028"), 0.42),
                new GradientStop(withAlpha("#540D14"), 0.62),
                new GradientStop(withAlpha("#B88635"), 0.82),
                new GradientStop(withAlpha("#F6D889"), 1.00)
            };
            var brush = new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1))
            {
                RelativeTransform = rotate
            };
            // Counterclockwise rotation runs from 360 to 0 rather than using negative angles; both
            // directions take the given number of seconds per turn. The animation starts here,
            // before the brush is used anywhere.
            var spin = new DoubleAnimation(
                reverse ? 360 : 0,
                reverse ? 0 : 360,
                TimeSpan.FromSeconds(seconds))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            rotate.BeginAnimation(RotateTransform.AngleProperty, spin);
            return brush;
        }

        /// <summary>
        /// Giriş paneli dekoru: yavaşça yüzen ve nabız gibi solup parlayan
        /// sonsuzluk işaretlerinden oluşan katman.
        /// </summary>
        internal static Canvas BuildInfinityWatermarkLayer(
            double areaW, double areaH, int count, double baseOpacity)
        {
            // The layer ignores hit testing and clips to its bounds, so floating shapes never
            // block clicks or draw outside the panel.
            var layer = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            var geom = Geometry.Parse(
                "M 18,16 C 18,6 32,6 40,16 C 48,26 62,26 62,16 C 62,6 48,6 40,16 C 32,26 18,26 18,16 Z");
            // The seed comes from the area size and count, so the same inputs give the same layout
            // on every build; for example 300×200 with 6 marks seeds 3900 + 1400 + 186 = 5486.
            var rnd = new Random((int)(areaW * 13 + areaH * 7 + count * 31));
            for (int i = 0; i < count; i++)
            {
                // Four size steps repeat by index (base 0.58, 0.86, 1.14, 1.42), each raised by up
                // to 0.16 at random. The scale is about (40,16), the middle of the 80×32 shape.
                double scale = 0.58 + i % 4 * 0.28 + rnd.NextDouble() * 0.16;
                // Used as a rotation in degrees about the shape's center: index 0 gives -24 + 0 -
                // 4 = -28, index 1 gives -24 + 19 + 4 = -1, index 2 gives -24 + 38 - 4 = 10.
                double baseX = -24 + (i * 19) % 50 - (i % 2 == 0 ? 4 : -4);
                var clr = i % 3 == 1 ? Hex("#C82028") : Hex("#E2B76B");
                double strokeW = 1.35 + (i % 3) * 0.28;
                double opacity = Math.Max(0.03, baseOpacity * (0.75 + (i % 3) * 0.18));

                var translate = new TranslateTransform(0, 0);
                var xform = new TransformGroup();
                xform.Children.Add(new ScaleTransform(scale, scale, 40, 16));
                xform.Children.Add(new RotateTransform(baseX, 40, 16));
                xform.Children.Add(translate);

                var path = new System.Windows.Shapes.Path
                {
                    Data = geom,
                    Width = 80,
                    Height = 32,
                    Stroke = new SolidColorBrush(clr),
                    StrokeThickness = strokeW,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Opacity = opacity,
                    RenderTransform = xform,
                    IsHitTestVisible = false
                };
                // Marks are spread evenly across the width, shifted left by 34 and moved by up to
                // ±14 at random; Math.Max guards the division when count is 0.
                double cx = areaW * ((i + 0.35) / Math.Max(1, count))
                            - 34 + (rnd.NextDouble() - 0.5) * 28;
                // Narrower areas centre the 80-wide shape instead, alternating 4 pixels left and
                // right.
                if (areaW < 120)
                    cx = (areaW - 80) * 0.5 + (i % 2 == 0 ? -4 : 4);
                // Multiples of 0.6180339 modulo 1 give vertical slots that do not bunch; with
                // height 200, indexes 0..3 land at about 12, 106, 48 and 142.
                double cy = 12 + (areaH - 48) * ((i * 0.6180339) % 1.0);
                Canvas.SetLeft(path, cx);
                Canvas.SetTop(path, cy);
                layer.Children.Add(path);

                // Sinüsoidal yüzen, birbirinden bağımsız yavaş minimum hareket
                double wave = 5.5 + (i % 3) * 2.5;
                double dur = 5.2 + (i % 4) * 1.1;
                // The float and the pulse each start after a delay that grows with the index, so
                // the marks never move in step. Until its BeginTime, each path keeps its base
                // opacity.
                var ease = new DoubleAnimation(-wave, wave, TimeSpan.FromSeconds(dur))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                    BeginTime = TimeSpan.FromSeconds(i * 0.55)
                };
                translate.BeginAnimation(TranslateTransform.YProperty, ease);
                // The pulse's upper end is capped at 0.16, keeping even bright marks faint.
                var pulse = new DoubleAnimation(
                    opacity * 0.55, Math.Min(0.16, opacity * 1.35), TimeSpan.FromSeconds(dur * 0.9))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                    BeginTime = TimeSpan.FromSeconds(i * 0.4)
                };
                path.BeginAnimation(OpacityProperty, pulse);
            }
            return layer;
        }

        /// <summary>
        /// Panel/buton dekoru: yatay akan çapraz çizgi deseni; primary ise parlama taraması ve iç kenarlık.
        /// </summary>
        internal static System.Windows.Controls.Grid BuildAnimatedButtonLines(
            double cornerRadius,
            bool primary,
            bool subtle
        )
        {
            // Builds a non-interactive overlay meant to sit over a panel or button. The diagonal
            // pattern always scrolls; primary adds a sweeping highlight and an inner edge.
            var host = new System.Windows.Controls.Grid
            {
                IsHitTestVisible = false,
                ClipToBounds = true
            };
            // The clip is rebuilt on each resize with the given corner radius, so the rounded
            // corners match the control. Zero sizes are skipped.
            host.SizeChanged += (_, e) =>
            {
                if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
                    host.Clip = new System.Windows.Media.RectangleGeometry(
                        new System.Windows.Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                        cornerRadius,
                        cornerRadius);
            };
            // Primary takes precedence over subtle when both are set; the alpha is 32, 18 or 24.
            var alpha = primary ? (byte)32 : subtle ? (byte)18 : (byte)24;
            var color = primary
                ? System.Windows.Media.Color.FromArgb(alpha, 0xFF, 0xE8, 0xB9)
                : System.Windows.Media.Color.FromArgb(alpha, 0xE2, 0xB7, 0x6B);

            var pen = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(color),
                primary ? 1.0 : 0.75);
            // The pen is frozen before it is shared by all five line drawings.
            pen.Freeze();

            var dg = new System.Windows.Media.DrawingGroup();

            // Çapraz çizgiler: 22px döşeme içinde kenardan kenara geçer
            dg.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen,
                new System.Windows.Media.LineGeometry(
                    new System.Windows.Point(-11, 11), new System.Windows.Point(11, -11))));

            dg.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen,
                new System.Windows.Media.LineGeometry(
                    new System.Windows.Point(0, 22), new System.Windows.Point(22, 0))));

            dg.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen,
                new System.Windows.Media.LineGeometry(
                    new System.Windows.Point(11, 33), new System.Windows.Point(33, 11))));

            dg.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen,
                new System.Windows.Media.LineGeometry(
                    new System.Windows.Point(0, 11), new System.Windows.Point(11, 0))));

            dg.Children.Add(new System.Windows.Media.GeometryDrawing(null, pen,
                new System.Windows.Media.LineGeometry(
                new System.Windows.Point(11, 22), new System.Windows.Point(22, 11))));

            var xform = new System.Windows.Media.TranslateTransform(0, 0);
            // The tile and viewbox are both 22×22 absolute units, so parts of lines that go past
            // the tile edge are cut off and join the next tile. The lines satisfy x+y = 0, 11, 22,
            // 33 and 44, giving stripes 11 units apart.
            var brush = new System.Windows.Media.DrawingBrush(dg)
            {
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, 22, 22),
                ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Viewbox = new System.Windows.Rect(0, 0, 22, 22),
                ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Transform = xform
            };
            // Sonsuz yatay akış
            xform.BeginAnimation(
                System.Windows.Media.TranslateTransform.XProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(
                    0,
                    22,
                    TimeSpan.FromSeconds(primary ? 2.2 : 3.4))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                });

            host.Children.Add(
            new System.Windows.Shapes.Rectangle
            {
                Fill = brush,
                IsHitTestVisible = false
            });

            // The sweep band starts at -120 and is skewed 22 degrees so it crosses the control as
            // a slanted gleam.
            if (primary)
            {
                var sweepX = new System.Windows.Media.TranslateTransform(-120, 0);
                var sweepXform = new System.Windows.Media.TransformGroup();
                sweepXform.Children.Add(new System.Windows.Media.SkewTransform(-22, 0));
                sweepXform.Children.Add(sweepX);
                var sweep = new System.Windows.Controls.Border
                {
                    Width = 72,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    RenderTransform = sweepXform,
                    IsHitTestVisible = false,
                    Background = new System.Windows.Media.LinearGradientBrush(
                        new System.Windows.Media.GradientStopCollection
                        {
                        new System.Windows.Media.GradientStop(
                            System.Windows.Media.Color.FromArgb(0, 0xFF, 0xF0, 0xC8), 0),
                        new System.Windows.Media.GradientStop(
                            System.Windows.Media.Color.FromArgb(46, 0xFF, 0xF4, 0xD2), 0.5),
                        new System.Windows.Media.GradientStop(
                            System.Windows.Media.Color.FromArgb(0, 0xFF, 0xF0, 0xC8), 1),
                        },
                        new System.Windows.Point(0, 0),
                        new System.Windows.Point(1, 0))
                };
                // One cycle lasts 4.5 seconds: the band eases from -120 to 380 over 1.4 seconds
                // and then holds at 380 until the repeat snaps it back to -120.
                var kf = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                };

                kf.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(
                    -120,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));

                kf.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(
                    380,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.4)),
                    new System.Windows.Media.Animation.KeySpline(0.25, 0.1, 0.25, 1)));

                // This discrete frame only stretches the cycle, leaving a 3.1-second pause between
                // sweeps.
                kf.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                    380,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(
                        TimeSpan.FromSeconds(4.5))));
                sweepX.BeginAnimation(
                    System.Windows.Media.TranslateTransform.XProperty,
                    kf);
                host.Children.Add(sweep);
                // The inner edge is inset 1.5 pixels with a radius one less than the outer one,
                // never below 1, so it follows the outer curve.
                host.Children.Add(new System.Windows.Controls.Border
                {
                    Margin = new System.Windows.Thickness(1.5),
                    CornerRadius = new System.Windows.CornerRadius(Math.Max(1, cornerRadius - 1)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(55, 0xFF, 0xEC, 0xBE)),
                    BorderThickness = new System.Windows.Thickness(1),
                    IsHitTestVisible = false
                });
            }
            return host;
        }
    }
}
