/*
 * Routes a play request, starts one game client with a per-session signature, and reacts when that
 * client exits. LaunchGameClient either starts a repair through StartPatchCheckAsync, brings an
 * already running client forward, refuses during maintenance, or hands over to
 * StartActualGameProcess. It relies on _serverOnline and _hasServerStatusProbe, which
 * PollNetworkAndPresence sets on the UI thread after probing the gateway and the status API.
 * StartActualGameProcess writes INI flags and a hidden license file and keeps a named event open
 * while the game runs. When the game exits, its Exited handler cleans these up and calls
 * ReportGameExit, which uses FindNewestDump, ReadDumpInfo and ReadWindowsAppError to classify the
 * exit and report it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Path = System.IO.Path;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        private void LaunchGameClient()
        {
            // The checks run in a fixed order: missing core files first, so a broken install is
            // repaired rather than launched, then an already running client, then server state.
            if (HasMissingCoreRuntimeFiles())
            {
                // If a patch run is already busy, nothing new is started and the method simply
                // returns, leaving that run in charge.
                if (!_isPatchBusy)
                {
                    // Both flags are reset before StartPatchCheckAsync is called, so that check
                    // sees a forced deep verify and an auto-update not yet tried in this session.
                    _forceDeepVerify = true;
                    _autoUpdateTriedThisSession = false;
                    // Kullanıcı indir demek zorunda kalmasın: oyuna girmeye çalışınca
                    // eksik çekirdek dosyalar doğrudan otomatik doğrulama/indirmeyle onarılsın.
                    ShowToast(L.T("Eksik oyun dosyaları otomatik indiriliyor...", "Missing game files are being repaired automatically..."));
                    StartPatchCheckAsync(true);
                }
                return;
            }

            string exePath = Path.Combine(_clientDir, "zenvevex_client.exe");

            // The match is by process name alone, so any running instance counts as open,
            // including one this launcher did not start.
            Process[] runningProcs = Process.GetProcessesByName("zenvevex_client");
            if (runningProcs.Length > 0)
            {
                // Oyun zaten açık: mevcut pencereyi öne getir ve TEK oyun penceresi politikasını koru.
                foreach (Process proc in runningProcs)
                {
                    try
                    {
                        // Processes whose main window handle is still zero are skipped. The loop
                        // stops at the first process that has a window, so only that one window is
                        // restored and focused.
                        if (proc.MainWindowHandle != IntPtr.Zero)
                        {
                            // A minimised window is restored before SetForegroundWindow so the
                            // user actually sees it come forward.
                            if (IsIconic(proc.MainWindowHandle))
                            {
                                ShowWindow(proc.MainWindowHandle, SW_RESTORE);
                            }
                            SetForegroundWindow(proc.MainWindowHandle);
                            break;
                        }
                    }
                    catch { /* sessiz geç */ }
                }
                ShowToast(L.T("Oyun zaten açık! Aynı anda ikinci oyun penceresi açılamaz.", "The game is already open! A second game window cannot be opened."));
                RefreshPrimaryCtaState();
                return;
            }

            // _serverOnline holds the result of the last PollNetworkAndPresence probe: the gateway
            // was reachable and the status API did not report maintenance.
            if (!_serverOnline)
            {
                ShowToast(L.T("Sunucu şu anda kısa bir bakım çalışmasındadır. Lütfen daha sonra tekrar deneyin.", "The server is under short maintenance. Please try again later."));
                RefreshPrimaryCtaState();
                return;
            }

            // Başlangıç doğrulaması tamamlanmış, sunucu durumu biliniyor ve bekleyen
            // güncelleme yoksa oyun doğrudan başlatılır; aksi hâlde doğrulama çalışır.
            if (_startupPatchVerified && _hasServerStatusProbe && _serverOnline && !_hasPendingUpdate)
            {
                StartActualGameProcess();
                return;
            }

            // Reached when startup verification, a status probe, or the absence of a pending
            // update is not yet established, so the launch goes through a patch check first.
            StartPatchCheckAsync(true);
        }
        /// <summary>
        /// Acts only on a folder named .uxvault, or on one that holds Media.pk2 or the client
        /// executable. A vault folder also gets Hidden and System set on itself. Every top-level
        /// file and subfolder then gets both bits added, except the two executables named in the
        /// check, which have them removed so they stay visible. There is no recursion into
        /// subfolders. Errors are swallowed per item and overall, so a locked file just stays as it
        /// was.
        /// </summary>
        private static void HideVaultFiles(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // Trailing separators are trimmed so GetFileName returns the last folder name.
                // Without the trim, a path ending in "\.uxvault\" would yield an empty string and
                // never match.
                bool isVault = string.Equals(Path.GetFileName(dir.TrimEnd('\\', '/')), ".uxvault", StringComparison.OrdinalIgnoreCase);
                bool looksLikeClientFolder = File.Exists(Path.Combine(dir, "Media.pk2")) || File.Exists(Path.Combine(dir, "zenvevex_client.exe"));
                if (!isVault && !looksLikeClientFolder) return;

                if (isVault)
                {
                    FileAttributes dirAttrs = File.GetAttributes(dir);
                    // The attributes are written only when at least one of the two bits is
                    // missing, which avoids a needless write.
                    if ((dirAttrs & (FileAttributes.Hidden | FileAttributes.System)) != (FileAttributes.Hidden | FileAttributes.System))
                    {
                        File.SetAttributes(dir, dirAttrs | FileAttributes.Hidden | FileAttributes.System);
                    }
                }

                foreach (string file in Directory.GetFiles(dir))
                {
                    string fn = Path.GetFileName(file);
                    if (string.Equals(fn, "valrinex.exe", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(fn, "valrinex.new.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var exeAttrs = File.GetAttributes(file);
                            // Here the test is != 0: if either bit is set, both are cleared and
                            // all other attributes are kept.
                            if ((exeAttrs & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                                File.SetAttributes(file, exeAttrs & ~(FileAttributes.Hidden | FileAttributes.System));
                        }
                        catch { }
                        continue; // İçine saklanmaz, sadece Hidden değerini düzelttik
                    }

                    try
                    {
                        var attrs = File.GetAttributes(file);
                        if ((attrs & (FileAttributes.Hidden | FileAttributes.System)) != (FileAttributes.Hidden | FileAttributes.System))
                            File.SetAttributes(file, attrs | FileAttributes.Hidden | FileAttributes.System);
                    }
                    catch
                    {
                        // Locked files can be skipped safely.
                    }
                }

                // Subfolders only get the bits on the folder entry itself. Their contents are left
                // untouched.
                foreach (string d in Directory.GetDirectories(dir))
                {
                    try
                    {
                        var attrs = File.GetAttributes(d);
                        if ((attrs & (FileAttributes.Hidden | FileAttributes.System)) != (FileAttributes.Hidden | FileAttributes.System))
                            File.SetAttributes(d, attrs | FileAttributes.Hidden | FileAttributes.System);
                    }
                    catch { }
                }
            }
            catch
            {
                // Gizlemenin işlem bütünlüğünü bozmaması için hataları yut.
            }
        }

        private void StartActualGameProcess()
        {
            // The steps run in order. The gateway settings are written first, so an IO or access
            // failure returns before any launch flags are written. Voice settings, INI flags and
            // the session are saved next, then the license file and the liveness event are created
            // and files are hidden. The process is started last.
            string exePath = Path.Combine(_clientDir, "zenvevex_client.exe");

            // Oyun zaten açık ise ikinci süreci engelle
            if (Process.GetProcessesByName("zenvevex_client").Length > 0)
            {
                ShowToast(L.T("Oyun zaten açık! İkinci pencere engellendi.", "The game is already open! Second window blocked."));
                RefreshPrimaryCtaState();
                return;
            }

            // This runs after the running-client check above, because
            // ApplyPendingLanguageFromIniIfIdle does nothing while any client is running.
            ApplyPendingLanguageFromIniIfIdle();

            try
            {
                // Only IOException and UnauthorizedAccessException are caught here. Any other
                // exception propagates out of StartActualGameProcess to its caller.
                ZenvevexPatcher.ConfigureGateway(_clientDir, ServerEndpoint, "", UxInstallCipher.GetServerHost());
            }
            catch (IOException)
            {
                ShowToast(L.T("Oyun bağlantı ayarları açılamadı. ZenveVex dosyalarını kontrol edin.", "Could not update the game connection settings. Check the ZenveVex files."));
                return;
            }
            catch (UnauthorizedAccessException)
            {
                ShowToast(L.T("Oyun bağlantı ayarlarına erişilemiyor.", "Cannot access the game connection settings."));
                return;
            }

            StopMicTest();
            SaveVoiceSettings();

            _autoLoginInGame = true;
            // These INI values are written before the process starts, so they are already in place
            // when the client reads the file.
            WritePrivateProfileStringA("Launcher", "DirectAutoLaunch", "1", _iniPath);
            if (_selectedServer != null)
            {
                WritePrivateProfileStringA("Launcher", "SelectedServer",
                    _selectedServer.FullName, _iniPath);
                WritePrivateProfileStringA("Launcher", "SelectedServerCity",
                    _selectedServer.CityName, _iniPath);
                WritePrivateProfileStringA("Launcher", "SelectedServerFlag",
                    _selectedServer.FlagCode, _iniPath);
            }
            SaveActiveSession(_persistOnExit, true);
            // HasError is reset before each launch, so CheckAndShowAutoLoginErrorFromIni reacts
            // only to an error raised after this start.
            WritePrivateProfileStringA("AutoLogin", "HasError", "0", _iniPath);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = exePath;
            startInfo.Arguments = "/22 0 0";
            startInfo.WorkingDirectory = _clientDir;
            // UseShellExecute must be false for the EnvironmentVariables set below to reach the
            // child process.
            startInfo.UseShellExecute = false;

            // WAN modunda istemciye bildir
            if (ServerEndpoint != "")
                startInfo.EnvironmentVariables["ZENVEVEX_WAN"] = "1";

            // Oturum başına imza: lisans dosyasına ve süreç ortamına yazılır.
            string launchSig = ZenvevexSecurity.BuildLaunchSignature();
            // The signature is split at its first colon into payload and nonce. For "abc:123" the
            // payload is "abc" and the nonce "123". With no colon both stay empty, and no liveness
            // event is created.
            string sigPayloadInit = ""; string sigNonceInit = "";
            int colonIdx = launchSig.IndexOf(':');
            if (colonIdx >= 0) { sigPayloadInit = launchSig.Substring(0, colonIdx); sigNonceInit = launchSig.Substring(colonIdx + 1); }

            string licPath = Path.Combine(Path.Combine(_clientDir, "setting"), "zenvevex.lic");
            try
            {
                // The seal covers payload, a fixed marker, nonce and key, encoded as ASCII, so any
                // non-ASCII character is hashed as '?'.
                string pk2Key = ZenvevexSecurity.GetPk2Key();
                byte[] sealBody = Encoding.ASCII.GetBytes(sigPayloadInit + "|ZENVEVEX_LIC_V2_SEAL|" + sigNonceInit + "|" + pk2Key);
                // This is a 64-bit FNV-1a fold: start from the offset basis, then XOR in each byte
                // and multiply by the FNV prime, wrapping on overflow in the default unchecked
                // context.
                ulong h = 14695981039346656037UL;
                for (int i = 0; i < sealBody.Length; i++) { h ^= sealBody[i]; h *= 1099511628211UL; }
                // Three xor-shift and multiply rounds spread every input bit over the whole value.
                // The result is written as 16 uppercase hex digits.
                h ^= h >> 33; h *= 0xff51afd7ed558ccdUL; h ^= h >> 33; h *= 0xc4ceb9fe1a85ec53UL; h ^= h >> 33;
                // An existing file is set back to Normal first, because WriteAllText throws
                // UnauthorizedAccessException on a hidden file.
                if (File.Exists(licPath))
                {
                    try { File.SetAttributes(licPath, FileAttributes.Normal); } catch { }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(licPath));
                // The file has three lines: sig, seal, and the launcher's own process id, not the
                // game's.
                File.WriteAllText(licPath, "sig=" + launchSig + "\r\nseal=" + h.ToString("X16") + "\r\npid=" + Process.GetCurrentProcess().Id + "\r\n", Encoding.UTF8);
                // Any failure in this block is swallowed, so the game still starts without a
                // license file.
                File.SetAttributes(licPath, FileAttributes.Hidden | FileAttributes.System);
            }
            catch { }
            // Oyun açık kaldığı sürece nonce'a bağlı bir canlılık eventi tutulur.
            System.Threading.EventWaitHandle licHandle = null;
            if (!string.IsNullOrEmpty(sigNonceInit))
            {
                try
                {
                    bool createdNew;
                    // The ManualReset event is created already signalled in the session-local
                    // namespace. If it already exists, createdNew is false and the existing event
                    // is opened. licHandle keeps it alive until the Exited handler or a failed
                    // start disposes it.
                    licHandle = new System.Threading.EventWaitHandle(true, System.Threading.EventResetMode.ManualReset, "Local\\ZENVEVEX_LIC_" + sigNonceInit, out createdNew);
                }
                catch { }
            }
            startInfo.EnvironmentVariables["ZENVEVEX_LAUNCH_SIG"] = launchSig;
            // The WAN variable is assigned again here with an explicit "0" or "1", so the child
            // always receives a value.
            startInfo.EnvironmentVariables["ZENVEVEX_WAN"] = (ServerEndpoint == "") ? "0" : "1";

            // HideVaultFiles changes nothing unless the client folder holds Media.pk2 or the
            // executable. The setting subfolder gets the bits only on itself.
            HideVaultFiles(_clientDir);

            Process game = new Process();
            game.StartInfo = startInfo;
            // The start time is recorded before Start, so ReportGameExit can measure play time and
            // look only at dumps and log entries written after launch.
            _gameStartUtc = DateTime.UtcNow;
            // Exited fires on a thread-pool thread. The exit code is read and the license file
            // deleted there, while Dispose and all UI work go through the dispatcher.
            game.Exited += (s, e) =>
            {
                // Oyun kapanınca lisans dosyası ve event temizlenir, ardından çıkış raporlanır.
                int exitCode = 0;
                try { exitCode = game.ExitCode; } catch { }
                if (licHandle != null) { try { licHandle.Dispose(); } catch { } licHandle = null; }
                try
                {
                    if (File.Exists(licPath))
                    {
                        File.SetAttributes(licPath, FileAttributes.Normal);
                        File.Delete(licPath);
                    }
                }
                catch { }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    game.Dispose();
                    // Another client may still be running, so the state is recomputed from the
                    // process list instead of being set to false.
                    UpdateGameRunningState(Process.GetProcessesByName("zenvevex_client").Length > 0);
                    ReportGameExit(exitCode);
                }));
            };

            try
            {
                bool started = game.Start();
                if (!started)
                {
                    // A false return from Start is treated as a failure and handled by the generic
                    // catch below.
                    throw new InvalidOperationException();
                }

                UpdateGameRunningState(true);
                // Exited was attached earlier, so the handler is already in place when event
                // raising is turned on after a successful start.
                game.EnableRaisingEvents = true;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Exited never fires for a process that did not start, so the event and the
                // Process object are released here instead.
                if (licHandle != null) { try { licHandle.Dispose(); } catch { } licHandle = null; }
                game.Dispose();
                UpdateGameRunningState(Process.GetProcessesByName("zenvevex_client").Length > 0);
                // Win32 errors 2 and 3 mean file not found and path not found. A missing
                // executable or folder therefore triggers the same forced deep verify as
                // LaunchGameClient.
                if (ex.NativeErrorCode == 2 || ex.NativeErrorCode == 3)
                {
                    // Dosya eksik/silinmiş: derin doğrulama ve otomatik onarım başlatılır.
                    _forceDeepVerify = true;
                    _autoUpdateTriedThisSession = false;
                    ShowToast(L.T("Oyun dosyası eksik — otomatik onarım başlatılıyor...", "Game file missing — starting automatic repair..."));
                    StartPatchCheckAsync(true);
                }
                else
                {
                    ShowToast(L.T("ZenveVex başlatılamadı (kod " + ex.NativeErrorCode + "). Onar / Doğrula ile tekrar deneyin.", "ZenveVex could not start (code " + ex.NativeErrorCode + "). Try Repair / Verify."));
                }
            }
            catch (Exception)
            {
                // Any other failure, including the InvalidOperationException raised above, only
                // shows a message. No repair is started.
                game.Dispose();
                UpdateGameRunningState(Process.GetProcessesByName("zenvevex_client").Length > 0);
                ShowToast(L.T("ZenveVex başlatılamadı. Tekrar deneyin.", "ZenveVex could not start. Please try again."));
            }
        }

        private void CheckAndShowAutoLoginErrorFromIni()
        {
            try
            {
                // HasError and LastError are written by the game into the shared INI. HasError is
                // cleared right after reading, so each error is shown once.
                int hasError = GetPrivateProfileIntA("AutoLogin", "HasError", 0, _iniPath);
                if (hasError != 0)
                {
                    StringBuilder sb = new StringBuilder(256);
                    // When LastError is missing, the default text is used. The 256-char buffer
                    // limits the message to 255 characters.
                    GetPrivateProfileStringA("AutoLogin", "LastError", L.T("Oyun girişi başarısız oldu.", "Game login failed."), sb, 256, _iniPath);
                    WritePrivateProfileStringA("AutoLogin", "HasError", "0", _iniPath);
                    string errorMsg = sb.ToString().Trim();

                    // UI bloklayan MessageBox yerine non-blocking toast kullanılır.
                    RestoreFromTray();
                    ShowToast(L.T("Hata: ", "Error: ") + errorMsg);
                    if (_authErrorLbl != null)
                    {
                        _authErrorLbl.Text = errorMsg;
                        _authErrorLbl.Visibility = Visibility.Visible;
                    }

                    // A message containing the Turkish word for password, spelled with or without
                    // ş, logs the launcher out. The label is filled again after
                    // PerformLauncherLogout so the message stays on screen.
                    if (errorMsg.IndexOf("şifre", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        errorMsg.IndexOf("sifre", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        PerformLauncherLogout();
                        _authErrorLbl.Text = errorMsg;
                        _authErrorLbl.Visibility = Visibility.Visible;
                    }
                }
            }
            catch { }
        }

        private void ApplyPendingLanguageFromIniIfIdle()
        {
            try
            {
                // The language pack is changed only while no client process is running.
                if (Process.GetProcessesByName("zenvevex_client").Length > 0)
                    return;

                StringBuilder langBuf = new StringBuilder(16);
                GetPrivateProfileStringA("PeldaVanHud", "Language", "tr", langBuf, 16, _iniPath);
                // Any value other than "en", compared trimmed and case-insensitively, counts as
                // "tr", and so does a missing key.
                string langFromIni = string.Equals(langBuf.ToString().Trim(), "en", StringComparison.OrdinalIgnoreCase) ? "en" : "tr";
                int pendingLang = GetPrivateProfileIntA("PeldaVanHud", "PendingLangApply", 0, _iniPath);

                if (langFromIni != _gameLang)
                {
                    _gameLang = langFromIni;
                    // BeginInvoke queues the refresh on the UI thread, whichever thread calls this
                    // method.
                    Dispatcher.BeginInvoke(new Action(RefreshLanguageButtons));
                }

                // The pending flag is cleared only when ApplyLanguagePack returns true, so a
                // failed apply is tried again on the next call.
                if (pendingLang != 0 && ZenvevexPatcher.ApplyLanguagePack(_clientDir, langFromIni))
                {
                    _pendingLangApply = false;
                    WritePrivateProfileStringA("PeldaVanHud", "PendingLangApply", "0", _iniPath);
                }
            }
            catch { /* best-effort */ }
        }

        private void PollNetworkAndPresence()
        {
            // Session and game state are captured on the calling thread before the work is queued.
            // The background work then uses the values seen at poll time, and a single dispatcher
            // callback applies all results.
            string curId = _activeId;
            bool signedIn = (_keepSession || _signedInThisRun) && !string.IsNullOrEmpty(curId);
            bool gameOpen = Process.GetProcessesByName("zenvevex_client").Length > 0;

            UpdateGameRunningState(gameOpen);
            CheckAndShowAutoLoginErrorFromIni();

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    bool gwOk = false;
                    try
                    {
                        using (var tc = new TcpClient())
                        {
                            // Gateway reachability is a TCP connect with a 1.5 s wait. If the wait
                            // runs out, gwOk stays false and the using block disposes the client.
                            var ar = tc.BeginConnect(GetServerEndpoint(), GatewayPort, null, null);
                            if (ar.AsyncWaitHandle.WaitOne(1500) && tc.Connected)
                                gwOk = true;
                        }
                    }
                    catch { }
                    _gatewayReachable = gwOk;

                    // online_status.php bakım durumunu (açık/kapalı + açılış saati) bildirir;
                    // bakım işaretliyse gateway erişilebilir olsa da sunucu kapalı sayılır.
                    string maintUntil = "";
                    int maintRemMin = -1;   // sunucunun bildirdiği kalan süre
                    bool apiMaint = false;
                    try
                    {
                        using (var wc = new WebClient())
                        {
                            wc.Headers[HttpRequestHeader.UserAgent] = "ZENVEVEX-Launcher";
                            wc.Encoding = Encoding.UTF8;
                            // The tick count makes every request URL unique, so no cached answer
                            // is returned.
                            string onlineJson = wc.DownloadString("https://status.example/api/online_status.php?t=" + DateTime.UtcNow.Ticks);
                            // The JSON is read with regexes. Maintenance counts only if the
                            // literal true follows the key, and maintenanceUntil must be a quoted
                            // string.
                            apiMaint = Regex.IsMatch(onlineJson, "\"maintenance\"\\s*:\\s*true");
                            Match untilMatch = Regex.Match(onlineJson, "\"maintenanceUntil\"\\s*:\\s*\"([^\"]*)\"");
                            if (untilMatch.Success) maintUntil = untilMatch.Groups[1].Value.Trim();
                            // Only an unsigned digit run matches. A quoted or negative value leaves
                            // maintRemMin at -1, which later means the remaining time is computed
                            // locally.
                            Match remainingMatch = Regex.Match(onlineJson, "\"maintenanceRemainingMin\"\\s*:\\s*(\\d+)");
                            if (remainingMatch.Success) int.TryParse(remainingMatch.Groups[1].Value, out maintRemMin);
                        }
                    }
                    catch { }
                    if (apiMaint) gwOk = false;
                    // Presence is sent only for a signed-in session. PING and the presence list
                    // read happen on every poll.
                    if (signedIn)
                    {
                        // PRESENCE|ID|DURUM|AKTIVITE
                        string cityNow = _selectedServer != null ? _selectedServer.CityName : "";
                        SendRelayCommand("PRESENCE|" + SanitizeRelayField(curId) + "|" + (gameOpen ? "Oyunda" : "Çevrimiçi") + "|" + (gameOpen ? "110 Cap • " + cityNow : "Launcher • " + cityNow));
                        RefreshFriendStateBackground(curId);
                    }
                    SendRelayCommand("PING");
                    List<string> relayRows = ReadRelayList("LIST_PRESENCE2");
                    List<PresenceRow> rows = new List<PresenceRow>();
                    foreach (string line in relayRows)
                    {
                        // Only lines that start with USER| and have at least four fields are kept,
                        // and extra fields are ignored. "USER|a|b|c|d" gives UserId a, Status b
                        // and Activity c.
                        if (!line.StartsWith("USER|")) continue;
                        string[] fields = line.Split('|');
                        if (fields.Length >= 4)
                        {
                            rows.Add(new PresenceRow { UserId = fields[1], Status = fields[2], Activity = fields[3] });
                        }
                    }
                    // The shared list is cleared and refilled under the lock, so readers holding
                    // the same lock never see a half-built list.
                    lock (_livePresence)
                    {
                        _livePresence.Clear();
                        foreach (var row in rows) _livePresence.Add(row);
                    }

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // This becomes true after the first poll even if both probes failed, which
                        // is one of the conditions LaunchGameClient needs to go straight to the
                        // game.
                        _hasServerStatusProbe = true;
                        _serverOnline = gwOk;
                        _maintUntilStr = maintUntil;
                        _maintRemMin = maintRemMin;
                        if (_maintenanceBannerLbl != null)
                        {
                            DateTime maintUntilTime;
                            if (!gwOk && !string.IsNullOrEmpty(_maintUntilStr)
                                && DateTime.TryParse(_maintUntilStr, out maintUntilTime))
                            {
                                // Kalan süre sunucudan geldiyse o kullanılır, yoksa açılış saatinden hesaplanır.
                                int minLeft = _maintRemMin >= 0
                                    ? _maintRemMin
                                    : Math.Max(0, (int)Math.Ceiling((maintUntilTime - DateTime.Now).TotalMinutes));
                                _maintenanceBannerLbl.Text = L.T(
                                    string.Format("Sunucu şu anda bakımdadır. Tahmini açılış: {0:HH:mm} ({1} dk kaldı)", maintUntilTime, minLeft),
                                    string.Format("Server is under maintenance. Est. opening: {0:HH:mm} ({1} min left)", maintUntilTime, minLeft));
                            }
                            else
                            {
                                // This text is also set while the server is online. Whether it
                                // shows is decided by the banner visibility below.
                                _maintenanceBannerLbl.Text = L.T("Sunucu şu anda kısa bir bakım çalışmasındadır. Açıldığında Oyna aktif olacaktır.", "The server is currently under short maintenance. Play will activate when it opens.");
                            }
                        }
                        if (_maintenanceBanner != null)
                        {
                            // Sunucu açıkken veya güncelleme/doğrulama sürerken bakım bandı gizlenir.
                            if (_serverOnline || _hasPendingUpdate || _isPatchBusy)
                            {
                                _maintenanceBanner.Visibility = Visibility.Collapsed;
                            }
                        }
                        if (_statusSubLbl != null && !_isPatchBusy && !_hasPendingUpdate)
                        {
                            RefreshServerChipUi(); // tüm durum yolları aynı çipi kullansın
                        }
                        RefreshPrimaryCtaState();

                        if (_profileDot != null && _profileStateLbl != null)
                        {
                            // The priority is game open, then gateway reachable, then maintenance.
                            // In game wins even when the server is down.
                            _profileDot.Fill = gameOpen ? BrushHex("#E2B76B") : (gwOk ? BrushHex("#22C55E") : BrushHex("#EF4444"));
                            _profileStateLbl.Text = gameOpen ? L.T("Oyunda • 110 Cap", "In game • 110 Cap") : (gwOk ? L.T("Launcher'da • Çevrimiçi", "In launcher • Online") : L.T("Bakımda", "Maintenance"));
                            _profileStateLbl.Foreground = gameOpen ? BrushHex("#F4D078") : (gwOk ? BrushHex("#4ADE80") : BrushHex("#F87171"));
                        }

                        RenderSocialList();
                        RefreshWarStatsStrip();
                    }));
                }
                catch { }
            });
        }

        /// Her oyun çıkışında: çıkış analiz edilir; anormal çıkışta rapor yönetime
        /// gönderilir, panoya kopyalanır ve kullanıcıya gösterilir.
        private void ReportGameExit(int exitCode)
        {
            try
            {
                // If the start time was never set, the launch is assumed to be ten minutes ago.
                // That gives about 600 s of play, so the short-run rule does not fire.
                DateTime launchedAt = _gameStartUtc != DateTime.MinValue
                    ? _gameStartUtc
                    : DateTime.UtcNow.AddMinutes(-10);
                // Five seconds of slack lets a dump stamped just before the recorded start still
                // count.
                DateTime since = launchedAt.AddSeconds(-5);
                int played = (int)Math.Max(0, (DateTime.UtcNow - launchedAt).TotalSeconds);
                // unchecked reinterprets a negative exit code as its unsigned value. For example,
                // -1073741819 becomes 0xC0000005.
                uint code = unchecked((uint)exitCode);

                FileInfo dump = FindNewestDump(since);
                DumpInfo info = dump != null ? ReadDumpInfo(dump.FullName) : new DumpInfo();
                // The launch time is passed as is, because ReadWindowsAppError subtracts its own
                // five seconds.
                string appError = ReadWindowsAppError(launchedAt);

                // Any one of these makes the exit abnormal: a dump, a non-zero code, under 60 s of
                // play, or a log entry. Quitting cleanly after 45 s therefore still produces a
                // report.
                bool anomaly = dump != null || code != 0u || played < 60 || appError.Length > 0;

                // For example, 125 s gives "2 min 5 s" and 45 s gives "45 s".
                string playedStr = played >= 60
                    ? (played / 60) + L.T(" dk ", " min ") + (played % 60) + L.T(" sn", " s")
                    : played + L.T(" sn", " s");

                if (!anomaly)
                {
                    try { ShowToast(L.T("Oyun kapandı • normal çıkış • oyun süresi ", "Game closed • normal exit • played ") + playedStr); } catch { }
                    return;
                }

                // An exception code from the dump takes precedence over the process exit code.
                uint exc = info.ExceptionCode != 0 ? info.ExceptionCode : code;
                string combined = (info.Assert + " " + info.LogTail + " " + appError).ToLowerInvariant();

                string reason;
                // The checks run in order and the first match wins: texture text, version-check
                // text, an assert or 0x80000003 breakpoint, access violation, stack overflow, any
                // dump or error-severity code, a short run, and finally a generic code.
                if (combined.Contains("cddjmem") || combined.Contains(".ddj"))
                    reason = L.T("Bir doku (görsel) dosyası okunamadı.", "A texture file could not be read.");
                else if (combined.Contains("cpsversioncheck") && combined.Contains("terminate program"))
                    reason = L.T("Oyun sürüm kontrolünde kapandı (istemci sürümü sunucuyla uyuşmuyor).", "The game closed at the version check.");
                else if (info.Assert.Length > 0 || exc == 0x80000003u)
                    reason = L.T("Oyun bir veri kontrolünde durdu (assert). Hatalı satır aşağıda.", "The game stopped at a data check (assert). The failing line is below.");
                else if (exc == 0xC0000005u)
                    reason = L.T("Bellek erişim hatası (oyun çöktü).", "Memory access violation (the game crashed).");
                else if (exc == 0xC00000FDu)
                    reason = L.T("Yığın taşması (oyun çöktü).", "Stack overflow (the game crashed).");
                else if (dump != null || exc >= 0xC0000000u)
                    reason = L.T("Oyun çöktü.", "The game crashed.");
                else if (played < 60)
                    reason = L.T("Oyun açıldıktan kısa süre sonra kapandı (bağlantı koptu ya da oyun kendini kapattı).", "The game closed shortly after starting (disconnected or closed itself).");
                else
                    reason = L.T("Oyun hata koduyla kapandı.", "The game exited with an error code.");

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(L.T("Oyun beklenmedik şekilde kapandı.", "The game closed unexpectedly."));
                sb.AppendLine(L.T("Sebep: ", "Reason: ") + reason);
                sb.AppendLine(L.T("Çıkış kodu: 0x", "Exit code: 0x") + code.ToString("X8") + L.T("   Oyun süresi: ", "   Played: ") + playedStr);
                // The module name and offset are added only when ReadDumpInfo matched the address
                // to a module.
                if (info.ExceptionCode != 0)
                    sb.AppendLine(L.T("Hata: 0x", "Exception: 0x") + info.ExceptionCode.ToString("X8") + L.T(" adres 0x", " at 0x") + info.Address.ToString("X8") + (info.Module.Length > 0 ? " (" + info.Module + "+0x" + info.Offset.ToString("X") + ")" : ""));
                if (info.Assert.Length > 0)
                    sb.AppendLine(L.T("Hatalı kontrol: ", "Failed check: ") + info.Assert);
                if (appError.Length > 0)
                    sb.AppendLine(L.T("Windows kaydı: ", "Windows log: ") + appError);
                if (dump != null)
                    sb.AppendLine(L.T("Çökme kaydı: ", "Crash dump: ") + dump.FullName);
                sb.AppendLine(L.T("Launcher sürümü: v1.", "Launcher version: v1.") + _localVersion);
                if (info.LogTail.Length > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(L.T("Oyunun son kayıtları:", "Last game log lines:"));
                    sb.AppendLine(info.LogTail);
                }
                string text = sb.ToString();

                // Rapor ayrı thread'de yüklenir.
                bool sent = false;
                // Values are copied into locals before queuing, so the worker does not read fields
                // that may change after this method returns.
                string acc = _activeId ?? "";
                string dumpPath = dump != null ? dump.FullName : null;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // UploadCrashReport runs on a pool thread. Its success toast is marshalled
                    // back through the dispatcher.
                    sent = UploadCrashReport(text, dumpPath, acc, code);
                    // Rapor yüklendiyse kullanıcıya tost gösterilir.
                    if (sent)
                    {
                        Dispatcher.BeginInvoke(new Action(() => {
                            try { ShowToast(L.T("Hata raporu yönetime otomatik gönderildi.", "The error report was sent to the team.")); } catch { }
                        }));
                    }
                });

                // Son çökme özetini kaydet ve raporu panoya kopyala.
                try { WritePrivateProfileStringA("Launcher", "LastCrash", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | 0x" + code.ToString("X8") + " | " + reason, _iniPath); } catch { }
                try { System.Windows.Clipboard.SetText(text); } catch { }

                try { RestoreFromTray(); } catch { }
                // The message box is modal and blocks the UI thread until it is dismissed, while
                // the upload continues on its pool thread.
                System.Windows.MessageBox.Show(this,
                    text + "\n" + L.T("(Rapor yönetime otomatik gönderiliyor ve panoya kopyalandı.)", "(The report is being sent to the team and was copied to the clipboard.)"),
                    L.T("ZenveVex - Oyun kapandı", "ZenveVex - Game closed"),
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch { /* rapor aşamasında hata oyun kapanışını engellememeli */ }
        }

        /// Bu oyun açılışından SONRA yazılmış en yeni çökme dökümü. WER dumpu
        /// AppData\Local\CrashDumps'a da düşebilir — ikisi de taranır.
        private FileInfo FindNewestDump(DateTime sinceUtc)
        {
            // Candidate folders are the Dump subfolder and the folder itself for the client dir
            // and then the launcher dir, plus the client dir's parent and LocalAppData\CrashDumps.
            // Only top-level *.dmp files are checked. The newest one written at or after sinceUtc
            // wins, and on equal times the first one found is kept. A missing or unreadable folder
            // is skipped, so null means no fresh dump was found anywhere.
            FileInfo best = null;
            List<string> dirs = new List<string>();
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string d in new[] { _clientDir, baseDir })
                {
                    if (!string.IsNullOrEmpty(d)) { dirs.Add(Path.Combine(d, "Dump")); dirs.Add(d); }
                }
                // The trailing backslash is trimmed so GetDirectoryName returns the parent folder
                // rather than the client folder itself. If this throws, the entry is simply
                // skipped.
                try { dirs.Add(Path.GetDirectoryName(_clientDir.TrimEnd('\\'))); } catch { }
                dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"));
            }
            catch { }

            foreach (string dir in dirs)
            {
                try
                {
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    foreach (string f in Directory.GetFiles(dir, "*.dmp", SearchOption.TopDirectoryOnly))
                    {
                        FileInfo fi = new FileInfo(f);
                        // Both sides of the comparison are UTC: the file's LastWriteTimeUtc and
                        // the UTC launch time.
                        if (fi.LastWriteTimeUtc >= sinceUtc && (best == null || fi.LastWriteTimeUtc > best.LastWriteTimeUtc))
                            best = fi;
                    }
                }
                catch { }
            }
            return best;
        }

        /// Minidump'tan istisna kodu/adresi ve modül (.DLL) adını, ham byte'lardan
        /// da assert satırlarını okur.
        private static DumpInfo ReadDumpInfo(string path)
        {
            DumpInfo info = new DumpInfo();
            byte[] dump;
            // A file that cannot be read returns an empty DumpInfo. A file without the minidump
            // signature skips the structured parsing but is still scanned for text.
            try { dump = File.ReadAllBytes(path); } catch { return info; }
            try
            {
                // The header is checked against the four-byte minidump signature. NumberOfStreams
                // sits at offset 8 and the stream directory RVA at offset 12, as in the minidump
                // format.
                if (dump.Length > 32 && dump[0] == 0x4D && dump[1] == 0x44 && dump[2] == 0x4D && dump[3] == 0x50)
                {
                    int streamCount = BitConverter.ToInt32(dump, 8);
                    int dirOff = BitConverter.ToInt32(dump, 12);
                    int excOff = -1, modOff = -1;
                    // Each directory entry is 12 bytes: type, data size and RVA. The loop stops at
                    // the stream count or when an entry would run past the end of the file.
                    for (int entry = 0; entry < streamCount && dirOff + entry * 12 + 12 <= dump.Length; entry++)
                    {
                        int type = BitConverter.ToInt32(dump, dirOff + entry * 12);
                        int loc = BitConverter.ToInt32(dump, dirOff + entry * 12 + 8);
                        if (type == 6) excOff = loc;       // ExceptionStream
                        else if (type == 4) modOff = loc;  // ModuleListStream
                    }
                    if (excOff > 0 && excOff + 32 <= dump.Length)
                    {
                        // In the exception stream, the exception code is at +8 and the 64-bit
                        // exception address at +24. The address is kept as a 32-bit value.
                        info.ExceptionCode = BitConverter.ToUInt32(dump, excOff + 8);
                        info.Address = (uint)BitConverter.ToUInt64(dump, excOff + 24);
                    }
                    // The module list is searched only when an address was found. It has a 4-byte
                    // count followed by entries of 108 bytes, and at most 512 are examined.
                    if (modOff > 0 && info.Address != 0)
                    {
                        int moduleCount = BitConverter.ToInt32(dump, modOff);
                        for (int i = 0; i < moduleCount && i < 512; i++)
                        {
                            // For example, entry 2 starts at modOff + 4 + 216.
                            int entryOff = modOff + 4 + i * 108;   // MINIDUMP_MODULE boyutu
                            if (entryOff + 24 > dump.Length) break;
                            // Each entry holds the image base at +0, the image size at +8 and the
                            // name RVA at +20.
                            uint baseAddr = (uint)BitConverter.ToUInt64(dump, entryOff);
                            uint size = BitConverter.ToUInt32(dump, entryOff + 8);
                            // For example, base 0x00400000 with size 0x00200000 contains address
                            // 0x00412345, which gives an Offset of 0x12345.
                            if (info.Address >= baseAddr && info.Address < baseAddr + size)
                            {
                                int nameRva = BitConverter.ToInt32(dump, entryOff + 20);
                                if (nameRva > 0 && nameRva + 4 <= dump.Length)
                                {
                                    // The name is a length-prefixed UTF-16 string whose length is
                                    // in bytes and must be under 1024. Only the file name part is
                                    // kept.
                                    int len = BitConverter.ToInt32(dump, nameRva);
                                    if (len > 0 && len < 1024 && nameRva + 4 + len <= dump.Length)
                                        info.Module = Path.GetFileName(Encoding.Unicode.GetString(dump, nameRva + 4, len));
                                }
                                info.Offset = info.Address - baseAddr;
                                break;
                            }
                        }
                    }
                }
            }
            catch { }

            // Her durumda: raw byte'larda ASSERT izi ara (modül çıkarılamasa bile dosya adı
            // ve satır geri gelebilir)
            try
            {
                StringBuilder run = new StringBuilder();
                List<String> found = new List<String>();
                // The scan collects runs of printable ASCII (32 to 126), each capped at 400 chars.
                // A run of 8 or more chars ending at a non-printable byte is kept if it holds
                // "LINE:", "CDDJMem", or a "<" before a ">" together with ==, != or ->. Scanning
                // stops after four runs are found.
                for (int i = 0; i < dump.Length && found.Count < 4; i++)
                {
                    byte ch = dump[i];
                    if (ch >= 32 && ch < 127)
                    {
                        if (run.Length < 400) run.Append((char)ch);
                    }
                    else
                    {
                        if (run.Length >= 8)
                        {
                            string text = run.ToString().Trim();
                            if (text.IndexOf("LINE:", StringComparison.Ordinal) >= 0
                                || text.IndexOf("CDDJMem", StringComparison.Ordinal) >= 0
                                || (text.IndexOf('<') >= 0 && text.IndexOf('>') > text.IndexOf('<') && (text.Contains("==") || text.Contains("!=") || text.Contains("->"))))
                            {
                                if (!found.Contains(text)) found.Add(text);
                            }
                        }
                        run.Length = 0;
                    }
                }
                // The runs are joined with " | " and IPv4 addresses are masked before the text
                // reaches the report.
                info.Assert = MaskIps(string.Join(" | ", found.ToArray()));
            }
            catch { }

            // Oyun log'unun son satırları eklenir.
            info.LogTail = ExtractDumpLogTail(path);
            return info;
        }

        /// Metindeki IPv4 adreslerini maskeler.
        private static string MaskIps(string s)
        {
            // Null becomes an empty string. Any four dot-separated groups of one to three digits
            // between word boundaries match, so values above 255 and four-part version strings are
            // masked too.
            return Regex.Replace(s ?? "", @"\b\d{1,3}(\.\d{1,3}){3}\b", "x.x.x.x");
        }

        /// Windows Application günlüğündeki (olay 1000) oyun açılışından sonraki
        /// istemci hata kaydını okur; IP adresleri maskelenir.
        private static string ReadWindowsAppError(DateTime sinceUtc)
        {
            try
            {
                // The Application log is read backwards from the newest entry, covering at most
                // 300 entries.
                using (System.Diagnostics.EventLog log = new System.Diagnostics.EventLog("Application"))
                {
                    int total = log.Entries.Count;
                    // TimeGenerated is local time, so the UTC launch time is converted before the
                    // comparison, with five seconds of slack.
                    DateTime localSince = sinceUtc.ToLocalTime().AddSeconds(-5);
                    for (int i = total - 1; i >= 0 && i >= total - 300; i--)
                    {
                        System.Diagnostics.EventLogEntry entry = log.Entries[i];
                        // Entries are newest first, so the first one older than the limit ends the
                        // search.
                        if (entry.TimeGenerated < localSince) break;
                        // Event 1000 is matched either as the whole InstanceId or in its low 16
                        // bits.
                        if (entry.InstanceId != 1000L && (entry.InstanceId & 0xFFFF) != 1000L) continue;
                        string message = entry.Message ?? "";
                        if (message.IndexOf("zenvevex_client", StringComparison.OrdinalIgnoreCase) < 0
                            && message.IndexOf("sro_client", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        message = Regex.Replace(message, @"\s+", " ").Trim();
                        // The first matching message that names either client executable is
                        // returned with whitespace collapsed, cut to 400 chars and IP-masked. No
                        // match, or any error such as denied log access, yields an empty string.
                        return MaskIps(message.Length > 400 ? message.Substring(0, 400) : message);
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
