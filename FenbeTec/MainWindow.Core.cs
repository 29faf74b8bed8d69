/*
 * Builds parts of the launcher window and runs its sign-in, page switching, account switching and
 * first-run install flows. The report page and the quick voice panel create controls and keep them
 * in fields that other handlers use later. SwitchCenterPage, SwitchSocialTab and SwitchAuthMode
 * show one view and restyle its highlights across parallel arrays of controls. Sign-in checks
 * input on the UI thread, calls VerifyAccount on a pool thread, then returns to the UI thread to
 * store the session fields. UpdatePhaseVisibility reads those fields to choose between the auth
 * and hub screens. The install runs on a background thread, reports progress through the
 * Dispatcher, then starts the installed program and shuts this one down.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenbeTec {
    public sealed partial class MainWindow : Window {
        /// <summary>
        /// Lays the page out as two cards on a grid. The form controls are stored in the _rep*
        /// fields, and the list host is stored in _repListStack, so other methods can reach them
        /// after this runs. Any code that reads those fields depends on this page having been built
        /// first.
        /// </summary>
        private UIElement BuildReportPage() {
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = L.T("TOPLULUK KORUMA & MODERASYON", "COMMUNITY PROTECTION & MODERATION"), Foreground = BrushHex("#E2444D"), FontSize = 11.5, FontWeight = FontWeights.Bold });
            stack.Children.Add(new TextBlock { Text = L.T("Oyuncu Şikayet & Rapor Merkezi", "Player Complaint & Report Center"), Foreground = Brushes.White, FontSize = 23, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 14) });

            // The two star columns share the width left after the fixed 16-pixel gutter in a 1.05
            // to 0.95 ratio, about 52.5% and 47.5%. Column 1 holds no content and acts only as a
            // spacer.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) }); // Yeni Record Formu
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.95, GridUnitType.Star) }); // Geçmiş Records Listesi

            // Left Form area
            Border formCard = MakeGlassCard();
            StackPanel formPanel = new StackPanel();
            formCard.Child = formPanel;

            formPanel.Children.Add(new TextBlock { Text = L.T("YENİ RAPOR OLUŞTUR", "CREATE NEW REPORT"), Foreground = BrushHex("#E2B76B"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });

            formPanel.Children.Add(MakeFieldLabel(L.T("ŞÜPHELİ KARAKTER ADI", "SUSPECT CHARACTER NAME")));
            _repSuspectBox = MakeTextBox(); _repSuspectBox.Height = 34;
            formPanel.Children.Add(_repSuspectBox);

            formPanel.Children.Add(MakeFieldLabel(L.T("İHLAL KATEGORİSİ", "VIOLATION CATEGORY")));
            _repCategoryCombo = new ComboBox { Height = 34, Background = BrushHex("#1F222B"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 2, 0, 10) };
            _repCategoryCombo.Items.Add(L.T("Hile / Bot / 3. Parti Yazılım", "Cheat / Bot / 3rd-Party Software"));
            _repCategoryCombo.Items.Add(L.T("Küfür / Hakaret / Taciz", "Swearing / Insult / Harassment"));
            _repCategoryCombo.Items.Add(L.T("Sesli Sohbette Rahatsızlık", "Voice Chat Abuse"));
            _repCategoryCombo.Items.Add(L.T("Bug / Oyun Açığı Kullanımı", "Bug / Exploit Abuse"));
            _repCategoryCombo.Items.Add(L.T("Dolandırıcılık / Scam", "Fraud / Scam"));
            _repCategoryCombo.Items.Add(L.T("AFK / Parti Sabotajı", "AFK / Party Sabotage"));
            // Preselects the first category, so the combo never starts with no selection.
            _repCategoryCombo.SelectedIndex = 0;
            formPanel.Children.Add(_repCategoryCombo);

            formPanel.Children.Add(MakeFieldLabel(L.T("DETAY & KANIT NOTU", "DETAILS & EVIDENCE")));
            _repDetailsBox = MakeTextBox(); _repDetailsBox.Height = 76; _repDetailsBox.AcceptsReturn = true; _repDetailsBox.TextWrapping = TextWrapping.Wrap;
            formPanel.Children.Add(_repDetailsBox);

            _repIncludeVoiceChk = MakeCheckBox(L.T("Sesli sohbet oda bilgisini rapora ekle", "Attach voice room info to the report"), true);
            formPanel.Children.Add(_repIncludeVoiceChk);

            // Starts collapsed and takes up no space until something makes it visible.
            _repStatusLbl = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 4, 0, 8), Visibility = Visibility.Collapsed };
            formPanel.Children.Add(_repStatusLbl);

            Button submitBtn = MakePrimaryButton(L.T("RAPORU SUNUCUYA GÖNDER", "SEND REPORT TO SERVER"), "#9E141B", "#C82028");
            // The handler calls SubmitReportAsync and neither waits for it nor disables the
            // button.
            submitBtn.Height = 40; submitBtn.Click += (s, e) => SubmitReportAsync();
            formPanel.Children.Add(submitBtn);

            Grid.SetColumn(formCard, 0);
            grid.Children.Add(formCard);

            // Right Rapor Listesi Area
            Border listCard = MakeGlassCard();
            DockPanel listPanelMain = new DockPanel();
            listCard.Child = listPanelMain;

            DockPanel listHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Docked to the top so the header sits above the list. The scroll viewer is added
            // last, so with the DockPanel's default last-child fill it takes the remaining space.
            DockPanel.SetDock(listHeader, Dock.Top);
            listHeader.Children.Add(new TextBlock { Text = L.T("SON RAPORLARIM", "MY RECENT REPORTS"), Foreground = BrushHex("#E2B76B"), FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            Button fetchBtn = MakeSecondaryButton(L.T("Yenile", "Refresh")); fetchBtn.Width = RailWidth; fetchBtn.Height = 26; fetchBtn.HorizontalAlignment = HorizontalAlignment.Right;
            fetchBtn.Click += (s, e) => RefreshReportListAsync();
            listHeader.Children.Add(fetchBtn);
            listPanelMain.Children.Add(listHeader);

            // The fixed 360-pixel height bounds the list card, so any longer list scrolls instead
            // of growing the card.
            ScrollViewer scrollView = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 360 };
            _repListStack = new StackPanel();
            scrollView.Content = _repListStack;
            listPanelMain.Children.Add(scrollView);

            // Column 2, which skips the spacer column.
            Grid.SetColumn(listCard, 2);
            grid.Children.Add(listCard);

            stack.Children.Add(grid);
            return stack;
        }

        /// <summary>
        /// Each toggle button flips its flag, saves the settings, then calls RefreshVoiceControls
        /// so the labels match the new state. Saving comes before the refresh, so the controls
        /// always show state that has already been saved.
        /// </summary>
        private UIElement BuildSocialQuickVoiceView() {
            StackPanel quickPanel = new StackPanel { Margin = new Thickness(2, 4, 2, 0) };
            quickPanel.Children.Add(new TextBlock { Text = L.T("HIZLI SES KONTROL", "QUICK VOICE CONTROL"), Foreground = BrushHex("#E2B76B"), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });

            _sideVoiceSummaryLbl = new TextBlock { Text = L.T("Mod: Bas-Konuş (V)", "Mode: Push-to-Talk (V)"), Foreground = BrushHex("#D4D4D8"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            quickPanel.Children.Add(_sideVoiceSummaryLbl);

            _sideQuickMuteBtn = MakeSecondaryButton(L.T("Mikrofonu Sustur / Aç", "Mute / Unmute Mic"));
            _sideQuickMuteBtn.Margin = new Thickness(0, 0, 0, 8);
            _sideQuickMuteBtn.Click += (s, e) => { _voiceSelfMute = !_voiceSelfMute; SaveVoiceSettings(); RefreshVoiceControls(); };
            quickPanel.Children.Add(_sideQuickMuteBtn);

            _sideQuickModeBtn = MakeSecondaryButton(L.T("Mod Değiştir (PTT / Oto)", "Switch Mode (PTT / Auto)"));
            _sideQuickModeBtn.Margin = new Thickness(0, 0, 0, 8);
            _sideQuickModeBtn.Click += (s, e) => { _voicePtt = !_voicePtt; SaveVoiceSettings(); RefreshVoiceControls(); };
            quickPanel.Children.Add(_sideQuickModeBtn);

            Button quickVoiceCenterBtn = MakePrimaryButton(L.T("Tam Ses Merkezi & Mic Test", "Full Voice Center & Mic Test"), "#C8923E", "#E2B76B");
            quickVoiceCenterBtn.Height = 34; quickVoiceCenterBtn.FontSize = 11.5; quickVoiceCenterBtn.Foreground = BrushHex("#0B0A08");
            // Index 2 is the page that SwitchCenterPage treats as the voice page. Leaving it stops
            // the mic test and cancels any key capture.
            quickVoiceCenterBtn.Click += (s, e) => SwitchCenterPage(2);
            quickPanel.Children.Add(quickVoiceCenterBtn);

            return quickPanel;
        }

        /// <summary>
        /// Tab 0 shows the login form and tab 1 shows the QR panel. Any other index hides both
        /// panels and unhighlights both tabs. The method returns early if the panels are not built
        /// yet. The underline and tab-button fields are not null-checked, so they must exist
        /// whenever the panels exist.
        /// </summary>
        private void SwitchAuthMode(int tabIdx) {
            if (_authFormPanel == null || _authQrPanel == null) return;
            _authFormPanel.Visibility = tabIdx == 0 ? Visibility.Visible : Visibility.Collapsed;
            _authQrPanel.Visibility = tabIdx == 1 ? Visibility.Visible : Visibility.Collapsed;

            _authTabLoginLine.Background = tabIdx == 0 ? BrushHex("#C82028") : Brushes.Transparent;
            _authTabQrLine.Background = tabIdx == 1 ? BrushHex("#C82028") : Brushes.Transparent;

            _authTabLoginBtn.Foreground = tabIdx == 0 ? BrushHex("#F4D078") : BrushHex("#8B93A7");
            _authTabQrBtn.Foreground = tabIdx == 1 ? BrushHex("#F4D078") : BrushHex("#8B93A7");
        }

        /// <summary>
        /// Records the active page and closes the profile and server-list popovers. It then
        /// restyles six slots in each of four parallel arrays, so every array needs at least six
        /// entries. Null entries are skipped. For example, idx 3 shows page 3, gives tab 3 gold
        /// text, gives rail icon 3 a red border and lights bar 3, and turns all other slots
        /// transparent. An index outside 0–5 hides every page.
        /// </summary>
        private void SwitchCenterPage(int idx) {
            _activePage = idx;
            if (_profilePopover != null) _profilePopover.Visibility = Visibility.Collapsed;
            if (_serverListPopup != null) _serverListPopup.Visibility = Visibility.Collapsed;

            // Leaving page 2 stops the mic test. Returning to page 2 does not restart it.
            if (idx != 2) StopMicTest();
            // A key capture left running on the voice page would take the next key typed anywhere.
            if (idx != 2 && _isCapturingKey) { _isCapturingKey = false; RefreshVoiceControls(); }

            for (int i = 0; i < 6; i++) {
                if (_centerPages[i] != null) _centerPages[i].Visibility = (i == idx ? Visibility.Visible : Visibility.Collapsed);
                if (_topTabBtns[i] != null) {
                    bool active = (i == idx);
                    _topTabBtns[i].Background = active ? BrushHex("#2A221A") : Brushes.Transparent;
                    _topTabBtns[i].Foreground = active ? BrushHex("#F4D078") : BrushHex("#B4BAC6");
                }
                if (_railIconBorders[i] != null) {
                    bool active = (i == idx);
                    _railIconBorders[i].Background = active ? BrushHex("#241518") : Brushes.Transparent;
                    _railIconBorders[i].BorderBrush = active ? BrushHex("#C82028") : Brushes.Transparent;
                }
                if (_railActiveBars[i] != null) {
                    _railActiveBars[i].Background = (i == idx) ? BrushHex("#E2B76B") : Brushes.Transparent;
                }
            }

            // Every page except 0 shows the dimming backdrop, so page 0 leaves the background
            // uncovered.
            _dimBackdrop.Visibility = (idx == 0) ? Visibility.Collapsed : Visibility.Visible;
            // The profile fetch runs again each time page 5 is opened, not only the first time.
            if (idx == 5) FetchOwnProfileAsync();
        }

        /// <summary>
        /// Uses the same pattern as SwitchCenterPage over three slots. The active tab gets a warm
        /// fill and a gold border. The others get a darker fill and no visible border.
        /// </summary>
        private void SwitchSocialTab(int idx) {
            _activeSocialTab = idx;
            for (int i = 0; i < 3; i++) {
                if (_socialViews[i] != null) _socialViews[i].Visibility = (i == idx ? Visibility.Visible : Visibility.Collapsed);
                if (_socialTabBorders[i] != null) {
                    bool active = (i == idx);
                    _socialTabBorders[i].Background = active ? BrushHex("#25221E") : BrushHex("#15161F");
                    _socialTabBorders[i].BorderBrush = active ? BrushHex("#C8923E") : Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// Chooses one of three looks, and the busy state wins over the filled state. "Filled"
        /// needs a trimmed ID that is not empty and a password that is not empty, so an ID of only
        /// spaces counts as empty. Only the button and the arrow text are null-checked; _idBox and
        /// _pwBox are assumed to exist.
        /// </summary>
        private void RefreshSignInArrowGlow() {
            if (_signInBtn == null || _signInArrowTxt == null) return;
            bool filled = !string.IsNullOrEmpty((_idBox.Text ?? "").Trim()) && !string.IsNullOrEmpty(_pwBox.Password);
            if (_isAuthBusy) {
                _signInBtn.Background = BrushHex("#242836");
                _signInBtn.BorderBrush = BrushHex("#E2B76B");
                _signInArrowTxt.Text = "•••";
                _signInArrowTxt.Foreground = BrushHex("#E2B76B");
            } else if (filled) {
                // The gradient runs diagonally from the top-left corner to the bottom-right
                // corner.
                _signInBtn.Background = new LinearGradientBrush(Hex("#B91C1C"), Hex("#C8923E"), new Point(0, 0), new Point(1, 1));
                _signInBtn.BorderBrush = BrushHex("#F4D078");
                _signInArrowTxt.Text = "➜";
                _signInArrowTxt.Foreground = Brushes.White;
            } else {
                _signInBtn.Background = BrushHex("#181A24");
                _signInBtn.BorderBrush = BrushHex("#3A3F52");
                _signInArrowTxt.Text = "➜";
                _signInArrowTxt.Foreground = BrushHex("#6B7280");
            }
        }

        /// <summary>
        /// _isUpdatingUi is set for the whole method so OnSideAccountChanged ignores the selection
        /// changes caused by refilling the account combo. The finally block clears it even if a
        /// step throws. A session needs either a kept session or a sign-in during this run, plus
        /// both an ID and a password. For example, with _keepSession false, _signedInThisRun true,
        /// ID "abc" and password "x", the hub is shown.
        /// </summary>
        private void UpdatePhaseVisibility() {
            _isUpdatingUi = true;
            try {
                bool hasSession = ((_keepSession || _signedInThisRun) && !string.IsNullOrEmpty(_activeId) && !string.IsNullOrEmpty(_activePw));
                _authScreen.Visibility = hasSession ? Visibility.Collapsed : Visibility.Visible;
                _hubScreen.Visibility = hasSession ? Visibility.Visible : Visibility.Collapsed;

                // With a session, the video sits between the left rail and the social sidebar.
                // Without one, it takes a fixed 364-pixel left margin.
                if (_videoHost != null) _videoHost.Margin = hasSession ? new Thickness(RailWidth, 0, SocialWidth, 0) : new Thickness(364, 0, 0, 0);
                if (_chatLayer != null) _chatLayer.Visibility = hasSession ? Visibility.Visible : Visibility.Collapsed;

                if (hasSession) {
                    if (_profileNameLbl != null) _profileNameLbl.Text = _activeId;
                    if (_topProfileTxt != null) _topProfileTxt.Text = _activeId + " ▾";
                    if (_popUserLbl != null) _popUserLbl.Text = _activeId;

                    // A level of 0 or less shows a fixed caption instead of the character name,
                    // and the Silk amount is always appended. RefreshSqlProfileAsync builds the
                    // same two strings, so the two places must stay in step.
                    if (_profileCharLbl != null) _profileCharLbl.Text = (_sqlLevel > 0 ? _sqlCharName + " • Lv." + _sqlLevel : L.T("ZENVEVEX 110 Cap", "ZENVEVEX 110 Cap")) + " • Silk: " + _sqlSilk;
                    if (_popCharInfoLbl != null) _popCharInfoLbl.Text = (_sqlLevel > 0 ? _sqlCharName + " (Lv." + _sqlLevel + ") • " : "") + "Silk: " + _sqlSilk;

                    _sideAccountCombo.Items.Clear();
                    int selIdx = -1;
                    // Finds the active ID in the list, ignoring case. If no ID matches, the first
                    // account is chosen. With no accounts the index stays -1, which clears the
                    // selection. For example, with accounts "Ana" and "bob" and active ID "BOB",
                    // index 1 is selected.
                    for (int i = 0; i < _accounts.Count; i++) {
                        _sideAccountCombo.Items.Add(_accounts[i].Id);
                        if (string.Equals(_accounts[i].Id, _activeId, StringComparison.OrdinalIgnoreCase)) selIdx = i;
                    }
                    if (selIdx < 0 && _accounts.Count > 0) selIdx = 0;
                    _sideAccountCombo.SelectedIndex = selIdx;

                    RefreshOwnAvatarUi();
                    FetchOwnProfileAsync();
                    RenderSocialList();
                } else {
                    // On sign-out the credential boxes are emptied first, so the glow refresh that
                    // follows shows the grey, unfilled arrow.
                    _idBox.Text = "";
                    _pwBox.Password = "";
                    RefreshSignInArrowGlow();
                    StopMicTest();
                }
                // Runs in both branches, so the primary button always matches the new phase.
                RefreshPrimaryCtaState();
            } finally { _isUpdatingUi = false; }
        }

        /// <summary>
        /// Encodes the input as UTF-8, treating null as an empty string, and hashes it. Each of the
        /// 16 hash bytes becomes two lowercase hex digits, giving 32 characters. For example, byte
        /// 0x0A becomes "0a".
        /// </summary>
        private static string ComputeMd5Hex(string input) {
            using (MD5 md5 = MD5.Create()) {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(input ?? "");
                byte[] hash = md5.ComputeHash(data);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(32);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// _isAuthBusy blocks a second sign-in while one is in progress. The '|' character is
        /// rejected because VerifyAccount joins relay command fields with '|'. The busy flag and
        /// the disabled button are set before the work is queued. They are cleared first in the
        /// callback, before the reply is examined, so every result path re-enables the button.
        /// </summary>
        private void PerformSignIn() {
            if (_isAuthBusy) return;
            string id = (_idBox.Text ?? "").Trim(), pw = _pwBox.Password ?? "";
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pw)) {
                _authErrorLbl.Text = L.T("Lütfen Kullanıcı Adı ve Şifre giriniz.", "Please enter your username and password.");
                _authErrorLbl.Visibility = Visibility.Visible; return;
            }
            if (id.IndexOf('|') >= 0 || pw.IndexOf('|') >= 0) {
                _authErrorLbl.Text = L.T("Geçersiz karakter kullanılamaz.", "Invalid characters are not allowed.");
                _authErrorLbl.Visibility = Visibility.Visible; return;
            }
            _authErrorLbl.Visibility = Visibility.Collapsed;
            _isAuthBusy = true;
            _signInBtn.IsEnabled = false;
            RefreshSignInArrowGlow();

            // The checkbox is read here on the UI thread, because the pool thread must not touch
            // WPF controls. The closure captures the value.
            bool keepChecked = (_keepChk.IsChecked == true);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string resp = VerifyAccount(id, pw);
                // All fields and controls are updated on the UI thread through BeginInvoke.
                Dispatcher.BeginInvoke((Action)delegate {
                    _isAuthBusy = false;
                    _signInBtn.IsEnabled = true;
                    RefreshSignInArrowGlow();
                    // A null or empty reply means neither the relay nor HTTP produced an answer
                    // that could be used.
                    if (string.IsNullOrEmpty(resp)) {
                        _authErrorLbl.Text = L.T("Bağlantı hatası. Sunucuya ulaşılamıyor.", "Connection error. Unable to reach the server.");
                        _authErrorLbl.Visibility = Visibility.Visible; return;
                    }
                    // Prefixes are compared ordinally. A relay reply is returned without checking
                    // its prefix, so a reply with neither prefix is possible and falls to the last
                    // branch.
                    if (resp.StartsWith("AUTH_OK|", StringComparison.Ordinal)) {
                        _activeId = id; _activePw = pw; _keepSession = keepChecked; _signedInThisRun = true;
                        SaveActiveSession(_keepSession, false);
                        // The credentials are added to the saved account list only when
                        // _autoLoginInGame is false.
                        if (!_autoLoginInGame) UpsertSavedAccount(id, pw);
                        // Missing values fall back to their defaults. TryParse leaves 0 when a
                        // value does not parse, so a missing "lv" gives level 0, which shows the
                        // fixed caption.
                        _sqlCharName = ExtractVal(resp, "char", "-"); int level = 0, silk = 0;
                        int.TryParse(ExtractVal(resp, "lv", "0"), out level); int.TryParse(ExtractVal(resp, "silk", "0"), out silk);
                        // The password stays in _activePw after the box is cleared.
                        // UpdatePhaseVisibility then switches to the hub.
                        _sqlLevel = level; _sqlSilk = silk; _pwBox.Clear();
                        UpdatePhaseVisibility();
                    } else if (resp.StartsWith("AUTH_ERR|", StringComparison.Ordinal)) {
                        _authErrorLbl.Text = L.T("Kullanıcı adı veya parola yanlış.", "Wrong username or password.");
                        _authErrorLbl.Visibility = Visibility.Visible;
                    } else {
                        _authErrorLbl.Text = L.T("Güncellenip tekrar deneyin.", "Please update and try again.");
                        _authErrorLbl.Visibility = Visibility.Visible;
                    }
                });
            });
        }

        /// <summary>
        /// Called from the pool thread. When ServerEndpoint is empty, the relay is tried first with
        /// the cleaned ID and the hex hash, and a non-null relay reply is returned as is.
        /// Otherwise, or when the relay returns null, the method posts the form-encoded escaped ID
        /// and password over HTTP.
        /// </summary>
        private static string VerifyAccount(string id, string password) {
            if (ServerEndpoint == "") {
                string relayResp = SendRelayCommand("AUTH|" + SanitizeRelayField(id) + "|" + ComputeMd5Hex(password));
                if (relayResp != null) return relayResp;
            }
            try {
                // The OR keeps any protocols already enabled and adds TLS 1.2. This setting
                // applies to the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://auth-server.example/api/v1/launcher/auth");
                // Redirects are not followed. Both the request timeout and the read/write timeout
                // are 4.5 seconds.
                req.Method = "POST"; req.ContentType = "application/x-www-form-urlencoded"; req.AllowAutoRedirect = false; req.Timeout = 4500; req.ReadWriteTimeout = 4500;
                byte[] formBytes = System.Text.Encoding.UTF8.GetBytes("username=" + Uri.EscapeDataString(id) + "&password=" + Uri.EscapeDataString(password));
                req.ContentLength = formBytes.Length;
                using (Stream st = req.GetRequestStream()) st.Write(formBytes, 0, formBytes.Length);
                WebResponse resp;
                // An error status that carries a response body is still read below. A failure with
                // no response, such as a timeout or an unreachable host, goes to the relay
                // instead.
                try { resp = req.GetResponse(); }
                catch (WebException ex) {
                    if (ex.Response == null) return SendRelayCommand("AUTH|" + SanitizeRelayField(id) + "|" + ComputeMd5Hex(password));
                    resp = ex.Response;
                }
                using (resp)
                using (StreamReader rd = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) {
                    // Reads at most 1024 characters, so a longer body is cut off before it is
                    // trimmed. Only a body with one of the two known prefixes is returned.
                    // Anything else gives null, which PerformSignIn reports as a connection error.
                    char[] buffer = new char[1024]; int readCount = rd.ReadBlock(buffer, 0, buffer.Length);
                    string body = new string(buffer, 0, readCount).Trim();
                    return (body.StartsWith("AUTH_OK|", StringComparison.Ordinal) || body.StartsWith("AUTH_ERR|", StringComparison.Ordinal)) ? body : null;
                }
            } catch (WebException) {
                return SendRelayCommand("AUTH|" + SanitizeRelayField(id) + "|" + ComputeMd5Hex(password));
            } catch (IOException) {
                return SendRelayCommand("AUTH|" + SanitizeRelayField(id) + "|" + ComputeMd5Hex(password));
            } catch (UriFormatException) { return null; }
        }

        /// <summary>
        /// Reuses the stored password only when uid is the active account; any other uid goes
        /// straight to the relay's USERINFO command. The HTTP path is also skipped when the stored
        /// password is empty. USERINFO is also used when the first reply is not AUTH_OK. Only an
        /// AUTH_OK reply updates the fields, and it does so on the UI thread. The catch-all drops
        /// any failure, so a failed refresh keeps the previous values.
        /// </summary>
        private void RefreshSqlProfileAsync(string uid) {
            if (string.IsNullOrEmpty(uid)) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                try {
                    string pw = (uid == _activeId) ? _activePw : "";
                    string resp = string.IsNullOrEmpty(pw) ? null : VerifyAccount(uid, pw);
                    if (resp == null || !resp.StartsWith("AUTH_OK|")) {
                        resp = SendRelayCommand("USERINFO|" + SanitizeRelayField(uid));
                    }
                    if (resp != null && resp.StartsWith("AUTH_OK|")) {
                        Dispatcher.BeginInvoke((Action)delegate {
                            _sqlCharName = ExtractVal(resp, "char", "-");
                            // TryParse writes 0 into the field when parsing fails, so a bad value
                            // resets it rather than keeping the old one.
                            int.TryParse(ExtractVal(resp, "lv", "0"), out _sqlLevel);
                            int.TryParse(ExtractVal(resp, "silk", "0"), out _sqlSilk);
                            int.TryParse(ExtractVal(resp, "online", "0"), out _sqlOnline);
                            if (_profileCharLbl != null) _profileCharLbl.Text = (_sqlLevel > 0 ? _sqlCharName + " • Lv." + _sqlLevel : L.T("ZENVEVEX 110 Cap", "ZENVEVEX 110 Cap")) + " • Silk: " + _sqlSilk;
                            if (_popCharInfoLbl != null) _popCharInfoLbl.Text = (_sqlLevel > 0 ? _sqlCharName + " (Lv." + _sqlLevel + ") • " : "") + "Silk: " + _sqlSilk;
                        });
                    }
                } catch {}
            });
        }

        /// <summary>
        /// Ignored while _isUpdatingUi is set. The combo index maps directly into _accounts because
        /// UpdatePhaseVisibility fills the combo in the same order. The bounds check covers -1 when
        /// nothing is selected.
        /// </summary>
        private void OnSideAccountChanged(object sender, SelectionChangedEventArgs e) {
            if (_isUpdatingUi) return;
            int idx = _sideAccountCombo.SelectedIndex;
            if (idx >= 0 && idx < _accounts.Count) {
                _activeId = _accounts[idx].Id; _activePw = _accounts[idx].Pw;
                _profileNameLbl.Text = _activeId;
                // Saves with true as the first argument, whereas logout passes false.
                SaveActiveSession(true, _autoLoginInGame);
                RefreshSqlProfileAsync(_activeId);
                PollNetworkAndPresence();
                RefreshReportListAsync();
            }
        }

        /// <summary>
        /// _signedInThisRun stays set, but clearing the ID and password is enough for
        /// UpdatePhaseVisibility to show the auth screen.
        /// </summary>
        private void PerformLauncherLogout() {
            _keepSession = false;
            _activeId = ""; _activePw = "";
            _sqlCharName = "-"; _sqlLevel = 0; _sqlSilk = 0;
            SaveActiveSession(false, false);
            UpdatePhaseVisibility();
        }

        /// <summary>
        /// The checks run in a fixed order: patch busy, install busy, install needed, then pending
        /// update. A pending update with neither cached patch present falls through to launching
        /// the game.
        /// </summary>
        private void OnPrimaryHubActionClick() {
            if (_isPatchBusy) { ShowToast(L.T("Yama yükleniyor, lütfen LOADING tamamlanana kadar bekleyin.", "Patch is loading, please wait until LOADING completes.")); return; }
            if (_installBusy) { ShowToast(L.T("Kurulum sürüyor, lütfen tamamlanana kadar bekleyin.", "Installation in progress, please wait.")); return; }

            if (_needsInstall) {
                RunFirstRunInstall();
                return;
            }
            if (_hasPendingUpdate && (_cachedPatch != null || _cachedHttpPatch != null)) {
                ApplyPendingPatchAsync(false);
            } else {
                LaunchGameClient();
            }
        }

        // İlk kurulum: paylaşılan UxFirstRunInstaller ile kur, sonunda kurulan programı aç
        private void RunFirstRunInstall() {
            // Returns at once if an install is already running or none is needed, so repeated
            // clicks cannot start a second thread.
            if (_installBusy || !_needsInstall) return;
            _installBusy = true;
            _installPercent = 0;
            RefreshAuthInstallButton();
            if (_playBtn != null) _playBtn.IsEnabled = false;
            if (_playBtnText != null) _playBtnText.Text = L.T("Yükleniyor %0", "Installing %0");
            if (_hubPlayProgBar != null) { _hubPlayProgBar.Visibility = System.Windows.Visibility.Visible; _hubPlayProgBar.Value = 0; }
            if (_playTri != null) _playTri.Visibility = System.Windows.Visibility.Collapsed;
            if (_statusSubLbl != null) _statusSubLbl.Text = L.T("Kurulum başlatılıyor...", "Starting installation...");
            Thread installThread = new Thread(delegate() {
                try {
                    string exeBase = _exeBase;
                    // Progress arrives on the install thread and is sent to the UI through
                    // BeginInvoke. For example, pct 42.6 rounds to 43, and the fill width becomes
                    // 286 × 42.6 / 100 ≈ 121.8. The fill and the bar clamp pct to 0–100, but
                    // _installPercent is not clamped here.
                    string installedExe = UxFirstRunInstaller.Run(exeBase, delegate(double pct, string msg) {
                        Dispatcher.BeginInvoke(new Action(delegate() {
                            _installPercent = (int)Math.Round(pct);
                            RefreshAuthInstallButton();
                            if (_playBtnFill != null) _playBtnFill.Width = 286.0 * Math.Max(0, Math.Min(100, pct)) / 100.0;
                            if (_playBtnText != null) _playBtnText.Text = L.T("Kuruluyor %", "Installing ") + _installPercent + L.T("", "%");
                            if (_hubPlayProgBar != null) _hubPlayProgBar.Value = Math.Max(0, Math.Min(100, pct));
                            if (_statusSubLbl != null) _statusSubLbl.Text = msg;
                        }));
                    });
                    // Kurulum başarılı: kurulan programı aç
                    Dispatcher.BeginInvoke(new Action(delegate() {
                        try {
                            ReleaseSingleMutex();
                            ProcessStartInfo psi = new ProcessStartInfo();
                            psi.FileName = installedExe;
                            psi.Arguments = "--after-install " + Process.GetCurrentProcess().Id;
                            psi.WorkingDirectory = Path.GetDirectoryName(installedExe);
                            psi.UseShellExecute = true;
                            Process.Start(psi);
                        } catch (Exception launchEx) {
                            _installBusy = false;
                            _authInstallBtn.Visibility = System.Windows.Visibility.Collapsed;
                            MessageBox.Show(L.T("Oyun kuruldu. ZenveVex kısayolundan açabilirsiniz.\n\n", "The game is installed. Open it from the ZenveVex shortcut.\n\n") +
                                            launchEx.Message, "ZenveVex", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        if (System.Windows.Application.Current != null) System.Windows.Application.Current.Shutdown();
                        else Environment.Exit(0);
                    }));
                } catch (Exception ex) {
                    string errorMessage = ex.Message;
                    Dispatcher.BeginInvoke(new Action(delegate() {
                        _installBusy = false;
                        RefreshAuthInstallButton();
                        if (_hubPlayProgBar != null) _hubPlayProgBar.Visibility = System.Windows.Visibility.Collapsed;
                        MessageBox.Show(L.T("Kurulum sırasında hata oluştu:\n\n", "Installation failed:\n\n") + errorMessage, "ZenveVex", MessageBoxButton.OK, MessageBoxImage.Error);
                        RefreshPrimaryCtaState();
                    }));
                }
            });
            // A background thread does not keep the process alive. The apartment state can only be
            // set before Start, and any exception from setting it is ignored.
            installThread.IsBackground = true;
            try { installThread.SetApartmentState(ApartmentState.STA); } catch {}
            installThread.Start();
        }


        /// <summary>
        /// _authInstallBtn is used without a null check. Before layout, ActualWidth is 0 and the
        /// code falls back to 173. For example, with ActualWidth 200 and 50%, the fill width is 197
        /// × 50 / 100 = 98.5. When no install is running, the fill width is 0.
        /// </summary>
        private void RefreshAuthInstallButton() {
            _authInstallBtn.IsEnabled = !_installBusy;
            if (_authInstallFill != null) {
                double maxW = _authInstallBtn.ActualWidth > 0 ? (_authInstallBtn.ActualWidth - 3) : 173.0;
                _authInstallFill.Width = _installBusy ? (maxW * Math.Max(0, Math.Min(100, _installPercent)) / 100.0) : 0;
            }
            if (_authInstallText != null) _authInstallText.Text = _installBusy ? (L.T("Kuruluyor %", "Installing ") + _installPercent + L.T("", "%")) : L.T("Kur", "Install");
        }
    }
}
