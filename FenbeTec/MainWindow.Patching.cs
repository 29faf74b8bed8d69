/*
 * Drives the launcher window's patch flow, its background media and a few small UI helpers.
 * StartPatchCheckAsync reads local version markers, probes the gateway and the HTTP patch bases on
 * a pool thread, may deep-verify the client folder, and caches any pending work in _cachedPatch
 * and _cachedHttpPatch. ApplyPendingPatchAsync later takes that cached work, re-probes the gateway
 * and may start the game. Both methods use _isPatchBusy as a shared guard and send control updates
 * back through Dispatcher.BeginInvoke. The video file is found or extracted off the UI thread, and
 * a DispatcherTimer alternates the video with a slideshow of embedded images. Volume and mute
 * settings are saved to the ini file, and the _isUpdatingUi flag stops control refreshes from
 * feeding back into the setters.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Windows.Media.Effects;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the mute button, volume slider and percent label used on both the auth and hub
        /// screens; isAuth picks which set of fields keeps the references, so RefreshAudioControls
        /// can later update both copies together.
        /// </summary>
        private Border BuildVideoAudioPill(bool isAuth)
        {
            Border pill = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(205, 14, 15, 22)),
                BorderBrush = BrushHex("#4E3C22"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6)
            };

            StackPanel sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            
            // The icon and the label below reflect the state at build time only; later changes are
            // repainted by RefreshAudioControls.
            Button muteBtn = MakeGlassSquareBtn(_videoMuted ? "🔇" : "🔊", L.T("Video Sesi Aç / Kapat", "Video Sound On / Off"), OnToggleMute);
            muteBtn.Width = 28;
            muteBtn.Height = 28;
            if (isAuth) _authMuteBtn = muteBtn; else _vidMuteIconBtn = muteBtn;
            sp.Children.Add(muteBtn);

            
            
            Slider slider = new Slider
            {
                Minimum = 0,
                Maximum = 100,
                Value = _videoVolume,
                Width = 96,
                Margin = new Thickness(8, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsMoveToPointEnabled = true,
                ToolTip = L.T("Video Ses Seviyesi", "Video Volume")
            };
            // Slider values are doubles, so they are rounded before reaching SetVideoVolume, e.g.
            // 42.6 becomes 43.
            slider.ValueChanged += delegate(object s, RoutedPropertyChangedEventArgs<double> e)
            {
                // RefreshAudioControls sets Value in code while _isUpdatingUi is true; returning
                // here stops that from re-entering SetVideoVolume and rewriting the ini in a loop.
                if (_isUpdatingUi) return;
                SetVideoVolume((int)Math.Round(e.NewValue));
            };
            if (isAuth) _authVolSlider = slider; else _hubVolSlider = slider;
            sp.Children.Add(slider);

            TextBlock pctLbl = new TextBlock
            {
                Text = _videoMuted ? L.T("Sessiz", "Muted") : "%" + _videoVolume,
                Foreground = BrushHex("#E2B76B"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Width = 42,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (isAuth) _authVolPctLbl = pctLbl; else _hubVolPctLbl = pctLbl;
            sp.Children.Add(pctLbl);

            pill.Child = sp;
            return pill;
        }

        /// <summary>
        /// Repaints both language button pairs so that only the active language looks selected.
        /// </summary>
        private void RefreshLanguageButtons()
        {
            // Any value other than "en" in any casing, including null, marks the Tr buttons as
            // active.
            bool tr = !string.Equals(_gameLang, "en", StringComparison.OrdinalIgnoreCase);
            Brush activeBg = new SolidColorBrush(Color.FromArgb(230, 48, 34, 18));
            Brush idleBg = new SolidColorBrush(Color.FromArgb(165, 20, 22, 30));
            Brush activeBorder = BrushHex("#E2B76B");
            Brush idleBorder = BrushHex("#343846");

            // Each button is null-checked because a screen that has not been built yet leaves its
            // fields unset.
            if (_authLangTrBtn != null) { _authLangTrBtn.Background = tr ? activeBg : idleBg; _authLangTrBtn.BorderBrush = tr ? activeBorder : idleBorder; }
            if (_authLangEnBtn != null) { _authLangEnBtn.Background = !tr ? activeBg : idleBg; _authLangEnBtn.BorderBrush = !tr ? activeBorder : idleBorder; }
            if (_hubLangTrBtn != null) { _hubLangTrBtn.Background = tr ? activeBg : idleBg; _hubLangTrBtn.BorderBrush = tr ? activeBorder : idleBorder; }
            if (_hubLangEnBtn != null) { _hubLangEnBtn.Background = !tr ? activeBg : idleBg; _hubLangEnBtn.BorderBrush = !tr ? activeBorder : idleBorder; }
        }

        /// <summary>
        /// Shows msg in the shared notice banner and hides it 4.5 seconds after the latest call;
        /// does nothing if the banner controls are not built.
        /// </summary>
        private void ShowToast(string msg)
        {
            if (_toastBorder == null || _toastLbl == null) return;
            _toastLbl.Text = msg;
            _toastBorder.Visibility = Visibility.Visible;
            // The timer is created once and reused for every later notice.
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
                _toastTimer.Tick += delegate(object s, EventArgs e)
                {
                    _toastTimer.Stop();
                    _toastBorder.Visibility = Visibility.Collapsed;
                };
            }
            // Stopping before starting restarts the countdown, so a second notice shown 3 seconds
            // after the first still gets the full 4.5 seconds instead of vanishing 1.5 seconds
            // later.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // ---- Async patch --------------------------------------------------
        private void StartPatchCheckAsync(bool launchAfter)
        {
            // Only one check or apply runs at a time; _isPatchBusy is set here on the calling
            // thread and cleared only in the dispatcher callbacks at the end of the worker, on
            // both the success and the failure path.
            if (_isPatchBusy || _needsInstall) return;
            _isPatchBusy = true;
            // Puts the UI into a busy state: Play is disabled and both progress bars start at 10.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (_authPatchPanel != null) _authPatchPanel.Visibility = Visibility.Visible;
                if (_authPatchLbl != null) _authPatchLbl.Text = "LOADING... (%0)";
                if (_authPatchBar != null) _authPatchBar.Value = 10;
                if (_authPatchTopLbl != null) _authPatchTopLbl.Text = L.T("Sürüm denetleniyor...", "Checking version...");
                if (_playBtn != null) _playBtn.IsEnabled = false;
                if (_playTri != null) _playTri.Visibility = Visibility.Collapsed;
                if (_updateDownloadPath != null) _updateDownloadPath.Visibility = Visibility.Collapsed;
                if (_playBtnText != null) _playBtnText.Text = "LOADING... (%0)";
                if (_hubPlayProgBar != null) { _hubPlayProgBar.Value = 10; _hubPlayProgBar.Visibility = Visibility.Visible; }
            }));

            // Everything below runs on a pool thread, so file reads, network probes and patching
            // stay off the UI thread, and each control change is posted back through
            // Dispatcher.BeginInvoke.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    uint memVer = ZenvevexPatcher.ReadMediaVersion(_clientDir);
                    uint exeVer = HttpPatcher.ReadLocalVersion(_clientDir);
                    // The effective local version is the higher of the two markers, e.g. media 12
                    // and exe 10 give 12.
                    _localVersion = Math.Max(memVer, exeVer);
                    // The gateway check receives the media marker alone, not the combined value.
                    PatchCheckResult res = ZenvevexPatcher.CheckGatewayPatch(GetServerEndpoint(), GatewayPort, memVer);
                    // Local health probe uses the launcher server endpoint, not the
                    // game HTTP gateway. Publish both signals before enabling UI.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // The server pill is updated as soon as the gateway answers, before the
                        // slower HTTP and verify steps finish.
                        _hasServerStatusProbe = true;
                        _serverOnline = res.ServerOnline;
                        if (_statusSubLbl != null) RefreshServerChipUi();
                    }));
                    // A gateway patch counts as pending only when the server answered, reports the
                    // client out of date and lists at least one file.
                    bool anyPatch = res.ServerOnline && !res.UpToDate && res.Files.Count > 0;
                    HttpPatchResult httpRes = null;
                    bool httpReach = false;
                    uint httpLatest = 0;
                    try
                    {
                        uint localEff = Math.Max(memVer, exeVer);
                        // Brand-new Media folder: always baseline full pull.
                        bool baseline = exeVer == 0 && memVer == 0 && !UxFirstRunInstaller.HasGameFiles(_clientDir);
                        // Passing 0 for a fresh folder makes the HTTP check treat every file as
                        // needed; otherwise the combined local version is compared.
                        httpRes = HttpPatcher.Check(HttpPatchBases(), baseline ? 0u : localEff);
                        if (httpRes != null)
                        {
                            // Reachability and the latest number are captured before any
                            // filtering, so they are still used below even when the result is
                            // dropped.
                            httpReach = httpRes.Reachable;
                            httpLatest = httpRes.LatestVersion;
                            // HTTP results at or below the local version are discarded, e.g. local
                            // 12 and latest 12 clear the list, and an empty list turns into null
                            // so later code only sees real work.
                            if (localEff >= httpLatest) httpRes.Files.Clear();
                            if (httpRes.Files.Count == 0) httpRes = null;
                        }
                    }
                    catch { httpRes = null; }

                    // Forced verify: if no HTTP patch is pending but the last run
                    // was not clean, re-verify the whole folder and surface status
                    // text so the user does not perceive a stall.
                    if (httpRes == null)
                    {
                        StringBuilder sb = new StringBuilder(32);
                        // Reads the stored verified revision into a 32-character buffer; a
                        // mismatch with DeepVerifyRev, a pending forced verify or missing runtime
                        // files each trigger a full folder check.
                        GetPrivateProfileStringA("Launcher", "VerifiedRev", "", sb, 32, _iniPath);
                        bool needFull = _forceDeepVerify
                                        || sb.ToString() != DeepVerifyRev
                                        || HasMissingCoreRuntimeFiles();
                        if (needFull)
                        {
                            // The force flag is cleared before the walk starts, so it applies to
                            // one check only even if Verify throws.
                            _forceDeepVerify = false;
                            Dispatcher.BeginInvoke(new Action(delegate
                            {
                                if (_authPatchTopLbl != null) _authPatchTopLbl.Text = L.T("Oyun dosyaları doğrulanıyor...", "Verifying game files...");
                                if (_statusSubLbl != null) _statusSubLbl.Text = L.T("Oyun dosyaları doğrulanıyor...", "Verifying game files...");
                                if (_playBtnText != null) _playBtnText.Text = L.T("Doğrulanıyor...", "Verifying...");
                                if (_authPatchLbl != null) _authPatchLbl.Text = L.T("Doğrulanıyor...", "Verifying...");
                            }));
                            // If Verify throws, the marker is not written, so the next check runs
                            // the full verify again.
                            try
                            {
                                string[] verifyBases = HttpPatchBases();
                                // Repaint the Play button label as the verify walk advances.
                                var verifyProgress = new Action<int, string>(delegate(int pct, string pk)
                                {
                                    Dispatcher.BeginInvoke((Action)delegate
                                    {
                                        string lbl = L.T("Doğrulanıyor %", "Verifying ") + pct + L.T("", "%");
                                        if (_playBtnText != null) _playBtnText.Text = lbl;
                                        if (_authPatchLbl != null) _authPatchLbl.Text = lbl;
                                        if (_hubPlayProgBar != null) _hubPlayProgBar.Value = pct;
                                    });
                                });
                                HttpPatchResult verifyRes = HttpPatcher.Verify(verifyBases, _clientDir, verifyProgress);
                                if (verifyRes != null)
                                {
                                    // The folder is recorded as verified when nothing differs, or
                                    // when the last successful apply already reached the reported
                                    // non-zero latest version; otherwise the mismatched files
                                    // become the pending HTTP patch and _deepRepairPending is set.
                                    if (verifyRes.Files.Count == 0 || (_lastApplyOkVersion >= verifyRes.LatestVersion && verifyRes.LatestVersion > 0))
                                        WritePrivateProfileStringA("Launcher", "VerifiedRev", DeepVerifyRev, _iniPath);
                                    else
                                    {
                                        httpRes = verifyRes;
                                        _deepRepairPending = true;
                                    }
                                }
                            }
                            catch { }
                        }
                    }

                    // Decides whether the gateway patch can be ignored. When the exe marker is
                    // behind the gateway and the HTTP side has not caught up either, it is ignored
                    // only if an earlier apply already reached that version; in every other case
                    // it is ignored. Example: exe 5, gateway 7, HTTP reachable at 7 gives true;
                    // exe 5, gateway 7, HTTP unreachable and no earlier apply gives false, so the
                    // gateway patch stays pending.
                    bool ignoreGatewayPatch = (exeVer <= 0 || exeVer < res.LatestVersion)
                        && (!httpReach || httpLatest < res.LatestVersion)
                        ? _lastApplyOkVersion > 0 && _lastApplyOkVersion >= res.LatestVersion
                        : true;

                    if (ignoreGatewayPatch)
                    {
                        // Repair a lost version marker proactively so one failed
                        // GitHub zip cannot leave the launcher stuck in repair.
                        if (httpRes == null && memVer < res.LatestVersion && res.LatestVersion > 0)
                        {
                            try
                            {
                                // The media marker is raised to the gateway's latest version only
                                // when no HTTP work is pending, and memVer is re-read so the
                                // version math below uses the written value.
                                ZenvevexPatcher.WriteMediaVersion(_clientDir, res.LatestVersion);
                                memVer = ZenvevexPatcher.ReadMediaVersion(_clientDir);
                            }
                            catch { }
                        }
                        anyPatch = false;
                    }

                    // The gateway patch is applied inline only when the caller wants to launch;
                    // otherwise it stays cached for the Update action.
                    if (anyPatch && launchAfter)
                    {
                        try
                        {
                            // Progress fills the 286-pixel Play button bar in proportion to pct
                            // clamped to 0..100, e.g. 50 gives a width of 143.
                            int appliedFiles = ZenvevexPatcher.DownloadAndApplyPatch(_clientDir, res, delegate(int pct, string msg)
                            {
                                Dispatcher.BeginInvoke(new Action(delegate
                                {
                                    if (_authPatchLbl != null) _authPatchLbl.Text = msg;
                                    if (_authPatchBar != null) _authPatchBar.Value = pct;
                                    if (_playBtnFill != null) _playBtnFill.Width = 286.0 * Math.Max(0, Math.Min(100, pct)) / 100.0;
                                    if (_playBtnText != null) _playBtnText.Text = "LOADING... (%" + pct + ")";
                                    if (_hubPlayProgBar != null) _hubPlayProgBar.Value = pct;
                                    if (_statusSubLbl != null) _statusSubLbl.Text = msg;
                                }));
                            });
                            _localVersion = Math.Max(ZenvevexPatcher.ReadMediaVersion(_clientDir), exeVer);
                            // The PendingLangApply flag is written to the ini before
                            // ApplyPendingLanguageFromIniIfIdle runs.
                            WritePrivateProfileStringA("PeldaVanHud", "PendingLangApply", "1", _iniPath);
                            ApplyPendingLanguageFromIniIfIdle();
                            // anyPatch is cleared only when every file was applied; if a file
                            // failed or the call throws, anyPatch stays set and the patch is
                            // cached below.
                            anyPatch = appliedFiles < res.Files.Count;
                        }
                        catch { }
                    }

                    // Stores the pending work for ApplyPendingPatchAsync; the gateway result is
                    // kept only while it still needs applying.
                    _cachedPatch = anyPatch ? res : null;
                    _cachedHttpPatch = httpRes;
                    bool anyPending = anyPatch || httpRes != null;
                    _hasPendingUpdate = anyPending;
                    // The displayed latest version is the highest of the gateway latest, the media
                    // marker, the combined local version and any pending HTTP version, e.g.
                    // gateway 7, media 8, local 8 and HTTP 9 give 9.
                    _latestVersion = Math.Max(res.LatestVersion > memVer ? res.LatestVersion : memVer, _localVersion);
                    if (httpRes != null && httpRes.LatestVersion > _latestVersion)
                        _latestVersion = httpRes.LatestVersion;

                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // Clearing the busy flag here, before the auto-update check below, is what
                        // lets ApplyPendingPatchAsync pass its own busy guard.
                        _isPatchBusy = false;
                        if (_playBtn != null) _playBtn.IsEnabled = true;
                        if (_hubPlayProgBar != null)
                        {
                            // The bars end at 0 when updates are pending and at 100 when the
                            // client is current.
                            _hubPlayProgBar.Value = anyPending ? 0 : 100;
                            _hubPlayProgBar.Visibility = Visibility.Collapsed;
                        }
                        if (_authPatchBar != null) _authPatchBar.Value = anyPending ? 0 : 100;

                        // Update local UI telemetry from the probe path. Do not
                        // use full game HTTP reachability as the Server pill.
                        _hasServerStatusProbe = true;
                        _serverOnline = res.ServerOnline;
                        // The startup check counts as verified only when nothing is pending and
                        // the server answered.
                        if (!anyPending && res.ServerOnline) _startupPatchVerified = true;

                        if (launchAfter)
                        {
                            // A check started for launching reports pending updates through a
                            // notice instead of starting the game.
                            if (anyPending)
                                ShowToast(L.T("Yeni güncelleme var (v1.", "New update available (v1.") + _latestVersion + L.T(") • Güncelle'ye basın", ") • Press Update"));
                        }

                        RefreshPatchLabelsFromState();
                        RefreshPrimaryCtaState();

                        // Auto-update fires at most once per session; later checks only set the
                        // pending state and leave applying to the user.
                        if (_hasPendingUpdate && _autoUpdate && !_isPatchBusy && !_autoUpdateTriedThisSession && (_cachedPatch != null || _cachedHttpPatch != null))
                        {
                            _autoUpdateTriedThisSession = true;
                            ShowToast(L.T("UX Road'da yeni güncellemeler otomatik uygulanıyor…", "New UX Road updates are being applied automatically…"));
                            ApplyPendingPatchAsync(launchAfter);
                        }
                        else if (launchAfter && !_hasPendingUpdate)
                        {
                            // With nothing pending, launching still requires the gateway to report
                            // online; otherwise only the maintenance notice is shown.
                            if (!res.ServerOnline)
                                ShowToast(L.T("Sunucu şu anda kısa bir bakım çalışmasındadır. Lütfen daha sonra tekrar deneyin.", "The server is under short maintenance. Please try again later."));
                            else
                                StartActualGameProcess();
                        }
                    }));
                }
                catch (Exception exPc)
                {
                    // Failures are appended to a log file in the temp folder, and the UI returns
                    // to an idle, clickable state with labels rebuilt from whatever state was
                    // already set.
                    try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "uxroad_launcher.log"), DateTime.Now + " PatchCheck: " + exPc + "\r\n"); } catch { }
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        _isPatchBusy = false;
                        if (_playBtn != null) _playBtn.IsEnabled = true;
                        if (_hubPlayProgBar != null) _hubPlayProgBar.Visibility = Visibility.Collapsed;
                        RefreshPatchLabelsFromState();
                        RefreshPrimaryCtaState();
                    }));
                }
            });
        }

        /// <summary>Download + apply <see cref="_cachedPatch"/> off the UI thread, then
        /// optionally launch (unless the server is offline, in which case only toast).</summary>
        private void ApplyPendingPatchAsync(bool launchAfter)
        {
            // Does nothing while another check or apply is running, or when neither cache holds
            // work.
            if (_isPatchBusy || (_cachedPatch == null && _cachedHttpPatch == null)) return;
            _isPatchBusy = true;
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (_authPatchPanel != null) _authPatchPanel.Visibility = Visibility.Visible;
                if (_authPatchLbl != null) _authPatchLbl.Text = L.T("Güncelleniyor... (%0)", "Updating... (0%)");
                if (_authPatchBar != null) _authPatchBar.Value = 2;
                if (_playBtn != null) _playBtn.IsEnabled = false;
                if (_playTri != null) _playTri.Visibility = Visibility.Collapsed;
                // Unlike the check, the apply path shows the download path control.
                if (_updateDownloadPath != null) _updateDownloadPath.Visibility = Visibility.Visible;
                if (_playBtnText != null) _playBtnText.Text = L.T("Güncelleniyor %0", "Updating %0");
                if (_hubPlayProgBar != null) { _hubPlayProgBar.Value = 2; _hubPlayProgBar.Visibility = Visibility.Visible; }
            }));
            // Both caches are captured before queueing, so the worker applies exactly this work
            // even if the fields change; they are cleared later on the UI thread.
            PatchCheckResult job = _cachedPatch;
            HttpPatchResult httpJob = _cachedHttpPatch;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    bool gitOk = true;
                    // The gateway patch runs first; gitOk is false when one of its files was not
                    // applied, and stays true when there is no gateway job.
                    if (job != null)
                        gitOk = job.Files.Count <= ZenvevexPatcher.DownloadAndApplyPatch(_clientDir, job, delegate(int pct, string msg)
                        {
                            Dispatcher.BeginInvoke(new Action(delegate
                            {
                                if (_authPatchLbl != null) _authPatchLbl.Text = msg;
                                if (_authPatchBar != null) _authPatchBar.Value = pct;
                                if (_playBtnFill != null) _playBtnFill.Width = 286.0 * Math.Max(0, Math.Min(100, pct)) / 100.0;
                                if (_playBtnText != null) _playBtnText.Text = "LOADING... (%" + pct + ")";
                                if (_hubPlayProgBar != null) _hubPlayProgBar.Value = pct;
                                if (_statusSubLbl != null) _statusSubLbl.Text = msg;
                            }));
                        });
                    // Ini-based labels are refreshed between the two patch steps, and only when
                    // the ini label control exists.
                    Dispatcher.BeginInvoke(new Action(delegate { if (_iniLblPath != null) { RefreshIniLabels(); UpdateInstallPathDisplay(); UpdateAuthInstallHint(); } }));

                    // The HTTP patch runs even if the gateway patch failed; having no HTTP job
                    // counts as success.
                    bool httpOk = httpJob == null
                        || HttpPatcher.ApplyQuiet(_clientDir, httpJob, delegate(int pct, string msg)
                        {
                            Dispatcher.BeginInvoke(new Action(delegate
                            {
                                if (_authPatchLbl != null) _authPatchLbl.Text = msg;
                                if (_authPatchBar != null) _authPatchBar.Value = pct;
                                if (_playBtnFill != null) _playBtnFill.Width = 286.0 * Math.Max(0, Math.Min(100, pct)) / 100.0;
                                if (_playBtnText != null) _playBtnText.Text = "LOADING... (%" + pct + ")";
                                if (_hubPlayProgBar != null) _hubPlayProgBar.Value = pct;
                                if (_statusSubLbl != null) _statusSubLbl.Text = msg;
                            }));
                        });
                    // _localVersion only rises, taking the higher of its current value and the
                    // marker of each kind that was patched.
                    if (job != null) _localVersion = Math.Max(ZenvevexPatcher.ReadMediaVersion(_clientDir), _localVersion);
                    if (httpJob != null) _localVersion = Math.Max(HttpPatcher.ReadLocalVersion(_clientDir), _localVersion);

                    // Re-probe BEFORE touching the play button. Only re-enable when:
                    //   (a) no more pending updates
                    //   (b) OR the server is genuinely unreachable (so auto-launch would fail anyway)
                    PatchCheckResult res2 = null;
                    try
                    {
                        // Re-probes with the media marker as it stands after patching; a failed
                        // probe leaves res2 null.
                        uint mediaVer = ZenvevexPatcher.ReadMediaVersion(_clientDir);
                        res2 = ZenvevexPatcher.CheckGatewayPatch(GetServerEndpoint(), GatewayPort, mediaVer);
                    }
                    catch { }

                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        _isPatchBusy = false;
                        if (job != null) { _cachedPatch = null; }
                        if (httpJob != null && httpOk) { _cachedHttpPatch = null; _localVersion = Math.Max(HttpPatcher.ReadLocalVersion(_clientDir), _localVersion); }

                        // Refresh the server chip from the Git probe result because
                        // it is authoritative for whether the client is current and
                        // reachable before handing off to Game.exe.
                        _hasServerStatusProbe = true;
                        // Without a fresh probe, the server pill falls back to the last known
                        // gateway reachability.
                        _serverOnline = res2 == null ? _gatewayReachable : res2.ServerOnline;
                        if (_serverOnline) _startupPatchVerified = true;

                        // Pending state after applying is judged from the gateway probe and a failed
                        // HTTP job, which stays cached; a null probe means no gateway work is pending.
                        _hasPendingUpdate = (res2 != null && res2.ServerOnline && !res2.UpToDate && res2.Files.Count > 0) || _cachedHttpPatch != null;

                        // Re-enable play only when NOT relaunching and (no pending OR offline).
                        bool shouldReenable = !launchAfter || !_hasPendingUpdate || !_gatewayReachable;
                        if (_playBtn != null && shouldReenable) _playBtn.IsEnabled = true;
                        if (_authPatchBar != null) _authPatchBar.Value = 100;
                        if (_hubPlayProgBar != null) _hubPlayProgBar.Visibility = Visibility.Collapsed;

                        RefreshPatchLabelsFromState();
                        RefreshPrimaryCtaState();

                        // Any failed step shows a failure notice and skips launching; on success
                        // with launchAfter, the game starts only when nothing is pending and the
                        // gateway is reachable.
                        if (!gitOk || !httpOk)
                            ShowToast(L.T("⚠️ Git indiremedi. HTTP paketi denendi; tekrar deneyin.", "⚠️ Git download failed. HTTP patch was attempted; try again."));
                        else if (launchAfter)
                        {
                            if (_hasPendingUpdate && _gatewayReachable)
                                ShowToast(L.T("Güncellemeler uygulandı. Bir kez daha kontrol ediliyor…", "Updates applied. Re-verifying once more…"));
                            else if (!_gatewayReachable)
                                ShowToast(L.T("Güncellendi. Sunucu şu an erişilemiyor — oyuna giriş için biraz sonra tekrar deneyin.", "Updates applied. Gateway is offline — try re-launching shortly."));
                            else
                                StartActualGameProcess();
                        }
                    }));
                }
                catch (Exception exPa)
                {
                    // Same logging and idle reset as the check path, so a failed apply never
                    // leaves _isPatchBusy set.
                    try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "uxroad_launcher.log"), DateTime.Now + " ApplyPatch: " + exPa + "\r\n"); } catch { }
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        _isPatchBusy = false;
                        if (_playBtn != null) _playBtn.IsEnabled = true;
                        if (_hubPlayProgBar != null) _hubPlayProgBar.Visibility = Visibility.Collapsed;
                        RefreshPatchLabelsFromState();
                        RefreshPrimaryCtaState();
                    }));
                }
            });
        }

        // ---- Video embedding ----------------------------------------------
        // Extract the login video next to Game so it can be cached/replaced
        // without recompiling the launcher.  Order is:
        //   1. Game Client\login.mp4
        //   2. launcher base directory (portable, source-run)
        //   3. %LOCALAPPDATA%\UxRoad\login.mp4 (cache)
        //   4. embedded resource (fallback for a broken install folder)
        private string EnsureEmbeddedVideoExtracted()
        {
            // Any exception during the search or extraction gives an empty return value, which the
            // caller treats as no video.
            try
            {
                string[] candidates = new string[]
                {
                    System.IO.Path.Combine(_clientDir, "login.mp4"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "login.mp4"),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UxRoad", "login.mp4")
                };
                // A candidate is accepted only if it exists and is larger than 1 MiB (1,048,576
                // bytes); smaller files are passed over.
                foreach (string p in candidates)
                    if (!string.IsNullOrEmpty(p) && File.Exists(p) && new FileInfo(p).Length > 1024 * 1024) return p;

                string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UxRoad");
                Directory.CreateDirectory(cache);
                string dest = Path.Combine(cache, "login.mp4");
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Without an embedded resource of this name, the method falls through to the empty
                // return value.
                Stream resStream = assembly.GetManifestResourceStream("login.mp4");
                using (resStream)
                {
                    if (resStream != null)
                    {
                        // Extraction repeats only when the cached copy is missing or its length
                        // differs from the resource; a cached copy of the same length is reused.
                        bool extract = !File.Exists(dest) || new FileInfo(dest).Length != resStream.Length;
                        if (extract) {
                            // Writing to a .tmp file first and moving it into place means this
                            // code never leaves a partly written file at the destination path.
                            string tmp = dest + ".tmp";
                            using (FileStream fs = File.Create(tmp))
                            {
                                // Copies in 256 KiB chunks until Read returns 0.
                                byte[] buf = new byte[262144];
                                int len;
                                while ((len = resStream.Read(buf,0,buf.Length)) > 0) fs.Write(buf, 0, len);
                            }
                            // File.Move fails when the target exists, so the old copy is deleted
                            // first.
                            if (File.Exists(dest)) File.Delete(dest);
                            File.Move(tmp, dest);
                        }
                        return dest;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Rebuilds the slide list from ten embedded image names and keeps only those that load to
        /// a non-null source; clearing first prevents duplicates on repeated calls.
        /// </summary>
        private void InitShowcaseSlides()
        {
            _showcaseSlides.Clear();
            string[] names = new string[]
            {
                "loading_01.jpg","loading_02.jpg","loading_03.jpg","loading_04.jpg","loading_05.jpg","loading_06.jpg",
                "hero_01.jpg","hero_02.jpg","hero_03.jpg","hero_04.jpg"
            };
            foreach (string n in names)
            {
                ImageSource src = LoadEmbeddedImage(n);
                if (src != null) _showcaseSlides.Add(src);
            }
        }

        /// <summary>
        /// Returns without a slide image control or without slides. The timer is created once, and
        /// starting it resets to phase 0 with an 18-second wait before the first slide.
        /// </summary>
        private void StartShowcaseCarousel()
        {
            if (_showcaseSlideImg == null || _showcaseSlides.Count == 0) return;

            if (_showcaseTimer == null)
            {
                _showcasePhase = 0;
                _showcaseSlideImg.Opacity = 0;
                _showcaseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(18) };
                _showcaseTimer.Tick += delegate(object s, EventArgs e)
                {
                    AdvanceShowcasePhase();
                };
            }
            // A timer that is already running is left untouched, so repeated calls do not restart
            // the cycle.
            if (!_showcaseTimer.IsEnabled)
            {
                _showcasePhase = 0;
                _showcaseTimer.Interval = TimeSpan.FromSeconds(18);
                _showcaseTimer.Start();
            }
        }

        /// <summary>
        /// Runs a three-step cycle on the timer tick: phases 0 and 1 each show the next slide and
        /// wait 5.5 seconds, and phase 2 fades it out, resumes the video and waits 18 seconds. Two
        /// slides appear per cycle, e.g. at 18 s and 23.5 s, with the fade-out at 29 s.
        /// </summary>
        private void AdvanceShowcasePhase()
        {
            if (_showcaseSlideImg == null || _showcaseSlides.Count == 0) return;
            // Errors inside a tick are swallowed, so the timer keeps ticking.
            try
            {
                if (_showcasePhase == 0 || _showcasePhase == 1)
                {
                    // The index wraps with modulo, e.g. index 12 with 10 slides shows the slide at
                    // position 2.
                    ImageSource src = _showcaseSlides[_showcaseIdx % _showcaseSlides.Count];
                    _showcaseIdx++;

                    _showcaseSlideImg.Source = src;
                    if (_showcaseBackImg != null)
                    {
                        _showcaseBackImg.Source = src;
                        _showcaseBackImg.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.8, TimeSpan.FromSeconds(1.0)));
                    }

                    // The first slide fades in from fully transparent; the second starts at 0.35
                    // opacity and fades in over a shorter 0.85 seconds.
                    if (_showcasePhase == 0)
                    {
                        _showcaseSlideImg.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.0)));
                    }
                    else
                    {
                        _showcaseSlideImg.BeginAnimation(OpacityProperty, new DoubleAnimation(0.35, 1, TimeSpan.FromSeconds(0.85)));
                    }

                    if (_showcaseSlideZoom != null && _showcaseSlidePan != null)
                    {
                        TimeSpan dur = TimeSpan.FromSeconds(6);
                        double zoomFrom = 1.0, zoomTo = 1.0, panX = 0.0, panY = 0.0;
                        // Six motion styles rotate, one per slide: zoom in, zoom out, pan right,
                        // pan left, pan up, and a zoom up from 0.90; both scale axes share one
                        // range, so slides never stretch.
                        switch ((_showcaseAnimKind++) % 6)
                        {
                            case 0: zoomFrom = 1.00; zoomTo = 1.05; break;
                            case 1: zoomFrom = 1.06; zoomTo = 1.00; break;
                            case 2: zoomFrom = 1.03; zoomTo = 1.03; panX = 18; break;
                            case 3: zoomFrom = 1.03; zoomTo = 1.03; panX = -18; break;
                            case 4: zoomFrom = 1.03; zoomTo = 1.03; panY = -10; break;
                            default: zoomFrom = 0.90; zoomTo = 1.00; break;
                        }

                        QuadraticEase ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                        _showcaseSlideZoom.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(zoomFrom, zoomTo, dur) { EasingFunction = ease });
                        _showcaseSlideZoom.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(zoomFrom, zoomTo, dur) { EasingFunction = ease });
                        // Pans run from minus the offset to plus the offset, so zoom-only styles
                        // run 0 to 0, which also clears any pan left by the previous slide; style
                        // 4 moves from 10 to -10, upward.
                        _showcaseSlidePan.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-panX, panX, dur));
                        _showcaseSlidePan.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-panY, panY, dur));
                    }

                    _showcasePhase++;
                    _showcaseTimer.Interval = TimeSpan.FromSeconds(5.5);
                }
                else
                {
                    _showcaseSlideImg.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.0)));
                    if (_showcaseBackImg != null)
                    {
                        _showcaseBackImg.BeginAnimation(OpacityProperty, new DoubleAnimation(0.8, 0, TimeSpan.FromSeconds(1.0)));
                    }

                    // The video is resumed only when it has a source and the game is not running.
                    if (_video != null && _video.Source != null && !_gameRunning)
                    {
                        try
                        {
                            _video.Opacity = 1;
                            _video.Play();
                        }
                        catch { }
                    }

                    // Resetting to phase 0 with an 18-second interval restarts the cycle.
                    _showcasePhase = 0;
                    _showcaseTimer.Interval = TimeSpan.FromSeconds(18);
                }
            }
            catch { }
        }

        /// <summary>
        /// Refreshes the audio and server controls at once, then locates the video on a pool thread
        /// and assigns it on the UI thread at Loaded priority.
        /// </summary>
        private void StartVideoPlayback()
        {
            RefreshAudioControls();
            RefreshServerChipUi();

            Action beginPlay = delegate
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // Finding or extracting the file can mean copying a large resource, so it runs
                    // on a pool thread.
                    string vid = EnsureEmbeddedVideoExtracted();
                    if (!string.IsNullOrEmpty(vid) && File.Exists(vid))
                    {
                        Dispatcher.BeginInvoke(new Action(delegate
                        {
                            try
                            {
                                // The player field may still be unset; nothing plays then.
                                if (_video == null) return;
                                _video.Source = new Uri(vid, UriKind.Absolute);
                                ApplyVideoAudio();
                                _video.Play();
                            }
                            catch { }
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                });
            };
            // Before the window is loaded, a one-shot Loaded handler is attached; it removes
            // itself first, so playback starts only once.
            if (IsLoaded) beginPlay();
            else
            {
                RoutedEventHandler onLoaded = null;
                onLoaded = delegate { Loaded -= onLoaded; beginPlay(); };
                Loaded += onLoaded;
            }
        }

        // ----- Audio controls ------------------------------------------------
        private void RefreshAudioControls()
        {
            ApplyVideoAudio();
            // The flag keeps the slider ValueChanged handlers from writing back while Value is set
            // here; finally clears it even if a control throws.
            _isUpdatingUi = true;
            try
            {
                // The controls show the muted state when the user muted, when the game is running
                // or when the volume is 0, even though a running game does not set _videoMuted.
                bool operational = _videoMuted || _gameRunning || _videoVolume == 0;
                // Volumes below 45 get the quieter speaker icon, e.g. 30, while 45 and above get
                // the louder one.
                string emoji = operational ? "🔇" : (_videoVolume < 45 ? "🔉" : "🔊");
                string pct = operational ? L.T("Sessiz", "Muted") : ("%" + _videoVolume);
                // All audio controls are disabled while the game runs.
                if (_authMuteBtn != null) { _authMuteBtn.Content = emoji; _authMuteBtn.IsEnabled = !_gameRunning; }
                if (_vidMuteIconBtn != null) { _vidMuteIconBtn.Content = emoji; _vidMuteIconBtn.IsEnabled = !_gameRunning; }
                if (_authVolSlider != null) { _authVolSlider.Value = _videoVolume; _authVolSlider.IsEnabled = !_gameRunning; }
                if (_hubVolSlider != null) { _hubVolSlider.Value = _videoVolume; _hubVolSlider.IsEnabled = !_gameRunning; }
                if (_authVolPctLbl != null) _authVolPctLbl.Text = pct;
                if (_hubVolPctLbl != null) _hubVolPctLbl.Text = pct;
            }
            finally { _isUpdatingUi = false; }
        }

        /// <summary>
        /// Maps the 0..100 volume onto the player's 0..1 range, e.g. 65 becomes 0.65, and forces
        /// mute while the game runs without changing the saved mute setting.
        /// </summary>
        private void ApplyVideoAudio()
        {
            if (_video == null) return;
            _video.Volume = _videoVolume / 100.0;
            _video.IsMuted = _videoMuted || _gameRunning;
        }

        private void SetVideoVolume(int vol)
        {
            // Values are clamped, e.g. 130 becomes 100 and -5 becomes 0; a volume of 0 means
            // muted, and any positive volume unmutes.
            if (vol < 0) vol = 0; if (vol > 100) vol = 100;
            _videoVolume = vol;
            _videoMuted = (vol == 0);
            // Both settings are saved to the ini on every change, then every control and the
            // player are refreshed.
            WritePrivateProfileStringA("Launcher", "VideoVolume", _videoVolume.ToString(), _iniPath);
            WritePrivateProfileStringA("Launcher", "VideoMuted", _videoMuted ? "1" : "0", _iniPath);
            RefreshAudioControls();
        }

        private void OnToggleMute(object sender, RoutedEventArgs e)
        {
            _videoMuted = !_videoMuted;
            // Unmuting at volume 0 restores 100 so the unmute can be heard; muting keeps the
            // previous volume for the next unmute.
            if (!_videoMuted && _videoVolume == 0) _videoVolume = 100;
            WritePrivateProfileStringA("Launcher", "VideoMuted", _videoMuted ? "1" : "0", _iniPath);
            WritePrivateProfileStringA("Launcher", "VideoVolume", _videoVolume.ToString(), _iniPath);
            RefreshAudioControls();
        }
        /// <summary>
        /// Keeps the saved-account list ordered most recent first, with at most eight entries, and
        /// saves it after every change.
        /// </summary>
        private void UpsertSavedAccount(string id, string pw)
        {
            // An existing id, compared ignoring case, only has its password replaced and keeps its
            // place in the list.
            for (int i = 0; i < _accounts.Count; i++)
                if (string.Equals(_accounts[i].Id, id, StringComparison.OrdinalIgnoreCase)) { _accounts[i].Pw = pw; SaveAccountsList(); return; }
            // A new id goes to the front; when that makes nine entries, the last one is dropped.
            _accounts.Insert(0, new SavedAccount { Id = id, Pw = pw });
            if (_accounts.Count > 8) _accounts.RemoveAt(_accounts.Count - 1);
            SaveAccountsList();
        }
    }
}
