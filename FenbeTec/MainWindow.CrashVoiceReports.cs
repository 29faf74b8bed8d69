/*
 * Launcher window logic that uploads crash reports, pulls a readable log tail out of crash dumps,
 * picks the main button's mode, edits voice-chat settings, runs a loopback microphone test, and
 * sends or lists player reports. Most methods read and write shared window fields such as
 * _gameRunning, _voicePtt, _voiceSelfMute and _isCapturingKey. Each voice-settings handler here
 * follows a change with a refresh method that repaints controls from those fields. Network and
 * audio work runs on background threads, and results return to the UI thread through
 * Dispatcher.BeginInvoke. The microphone test thread writes _micLevelPct and _micTxActive, the UI
 * tick reads them, and StopMicTest ends the thread by clearing _micTestRunning.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Media;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Posts a form holding the local version, the account, the code and the report, optionally
        /// with the dump. Returns true only when the response body starts with OK. Any exception,
        /// including a network failure, yields false.
        /// </summary>
        private bool UploadCrashReport(string report, string dumpPath, string account, uint code)
        {
            try
            {
                var form = new NameValueCollection();
                form["v"] = _localVersion.ToString();
                // A null account is sent as an empty field rather than being left out.
                form["acc"] = account ?? "";
                // The code is sent as eight uppercase hex digits, for example 255 becomes
                // 000000FF.
                form["code"] = code.ToString("X8");
                // Reports longer than 60000 characters are cut to their first 60000, and shorter
                // ones go as they are. A null report throws here, ends in the catch and returns
                // false.
                form["report"] = report.Length > 60000 ? report.Substring(0, 60000) : report;
                // The dump is optional: a missing path or file just sends the form without it.
                if (!string.IsNullOrEmpty(dumpPath) && File.Exists(dumpPath))
                {
                    var fi = new FileInfo(dumpPath);
                    // Only dumps up to 4 MiB (4194304 bytes) are attached, as Base64, which grows
                    // them by about a third. Larger dumps are left out and the report is still
                    // sent.
                    if (fi.Length <= 4 * 1024 * 1024)
                        form["dump"] = Convert.ToBase64String(File.ReadAllBytes(dumpPath));
                }
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "ZENVEVEX-Launcher";
                    // UploadValues sends the fields form-url-encoded and blocks the calling thread
                    // until the reply arrives.
                    byte[] resp = wc.UploadValues(CrashReportUrl, "POST", form);
                    // The reply is decoded as ASCII and matched by prefix, so OK followed by any
                    // text counts as success.
                    return Encoding.ASCII.GetString(resp).StartsWith("OK");
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Scans the dump for the last occurrence of the ASCII marker, then collects runs of
        /// printable ASCII after it as lines. Returns up to 30 of them, passed through MaskIps.
        /// Returns an empty string when the marker is absent or reading the file fails.
        /// </summary>
        private static string ExtractDumpLogTail(string dumpPath)
        {
            try
            {
                byte[] dump = File.ReadAllBytes(dumpPath);
                byte[] needle = Encoding.ASCII.GetBytes("Start Program");
                int markerAt = -1;
                // Searching backwards finds the latest marker, so a dump with several runs yields
                // the newest one. Starting at Length minus the needle length keeps i + j inside
                // the array.
                for (int i = dump.Length - needle.Length; i >= 0; i--)
                {
                    int j = 0;
                    while (j < needle.Length && dump[i + j] == needle[j]) j++;
                    if (j == needle.Length) { markerAt = i; break; }
                }
                if (markerAt < 0) return "";
                var lines = new List<string>();
                StringBuilder sb = new StringBuilder();
                // The scan is bounded to 16384 bytes past the marker. For example, a marker at
                // offset 100 in a 10000-byte dump scans offsets 100 through 9999.
                int end = Math.Min(dump.Length, markerAt + 16384);
                for (int i = markerAt; i < end && lines.Count < 30; i++)
                {
                    byte b = dump[i];
                    // Bytes 32..126 extend the current run, and any other byte ends it. Runs
                    // shorter than 5 characters are dropped. A run still open when the byte window
                    // or the 30-line limit stops the loop is not added.
                    if (b >= 32 && b < 127) sb.Append((char)b);
                    else { if (sb.Length >= 5) lines.Add(sb.ToString().Trim()); sb.Length = 0; }
                }
                // Lines are joined with the platform newline before masking.
                return MaskIps(string.Join(Environment.NewLine, lines.ToArray()));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Acts only on a real change of the running flag, so repeated calls with the same value do
        /// nothing. On a change it repaints the audio controls and the button. When the game has
        /// stopped, it queues ApplyPendingLanguageFromIniIfIdle on the thread pool, off the UI
        /// thread.
        /// </summary>
        private void UpdateGameRunningState(bool running)
        {
            if (_gameRunning == running) return;
            _gameRunning = running;
            RefreshAudioControls();
            RefreshPrimaryCtaState();
            if (!running) ThreadPool.QueueUserWorkItem(delegate { ApplyPendingLanguageFromIniIfIdle(); });
        }

        /// <summary>
        /// Picks the main button's look and text from shared flags in a fixed priority: install,
        /// then playing, then update, then maintenance when the server is offline, else play. The
        /// first true flag wins. For example, with both _gameRunning and _hasPendingUpdate set, the
        /// button shows Playing and is disabled.
        /// </summary>
        private void RefreshPrimaryCtaState()
        {
            if (_playBtn == null || _playBtnText == null) return;

            // The maintenance banner shows only when a server probe has run, the server is
            // offline, and no update, patch, running game or missing install applies. It is set
            // before the busy checks, so it is updated even while a patch or install is busy.
            if (_maintenanceBanner != null)
            {
                _maintenanceBanner.Visibility = (_hasServerStatusProbe && !_serverOnline && !_hasPendingUpdate && !_isPatchBusy && !_gameRunning && !_needsInstall) ? Visibility.Visible : Visibility.Collapsed;
            }

            // While a patch or install is busy the method stops here and leaves the button
            // untouched.
            if (_isPatchBusy) return;
            if (_installBusy) return;

            // Clears the progress fill before any of the idle states below is drawn.
            if (_playBtnFill != null) _playBtnFill.Width = 0;

            // Install outranks every other state, because it is tested first.
            if (_needsInstall)
            {
                _playBtn.IsEnabled = true;
                _playBtn.Opacity = 1.0;
                _playBtn.Background = new LinearGradientBrush(Hex("#C82028"), Hex("#8A141C"), new Point(0, 0), new Point(1, 1));
                _playBtn.BorderBrush = BrushHex("#E2B76B");
                if (_playTri != null) _playTri.Visibility = Visibility.Collapsed;
                if (_updateDownloadPath != null) _updateDownloadPath.Visibility = Visibility.Collapsed;
                _playBtnText.Text = L.T("Kur", "Install");
                if (_statusDiamond != null) _statusDiamond.Fill = BrushHex("#E2B76B");
                if (_statusSubLbl != null) _statusSubLbl.Text = L.T("Oyun kurulu değil • Kurmak için Kur'a basın", "Game not installed • Press Install to set up");
            }
            else if (_gameRunning)
            {
                // While the game runs the button is disabled and dimmed, so it cannot start a
                // second launch.
                _playBtn.IsEnabled = false;
                _playBtn.Opacity = 0.72;
                _playBtn.Background = BrushHex("#2A2218");
                _playBtn.BorderBrush = BrushHex("#9A7538");
                _playTri.Visibility = Visibility.Collapsed;
                _updateDownloadPath.Visibility = Visibility.Collapsed;
                _playBtnText.Text = L.T("Oynuyor", "Playing");
            }
            else if (_hasPendingUpdate)
            {
                _playBtn.IsEnabled = true;
                _playBtn.Opacity = 1.0;
                _playBtn.Background = new LinearGradientBrush(Hex("#D97706"), Hex("#92400E"), new Point(0, 0), new Point(1, 1));
                _playBtn.BorderBrush = BrushHex("#FDE68A");
                _playTri.Visibility = Visibility.Collapsed;
                // Only the update state shows the download-path element; every other branch
                // collapses it.
                _updateDownloadPath.Visibility = Visibility.Visible;
                _playBtnText.Text = L.T("Güncelle", "Update");
                if (_statusDiamond != null) _statusDiamond.Fill = BrushHex("#F59E0B");
                // _latestVersion sits between the two localized halves. For example, version 1.2
                // reads New update available (v1.2) • Press Update to install.
                if (_statusSubLbl != null) _statusSubLbl.Text = L.T("Yeni güncelleme mevcut (v", "New update available (v") + _latestVersion + L.T(") • Yüklemek için Güncelle'ye basın", ") • Press Update to install");
            }
            else if (!_serverOnline)
            {
                // The offline state applies only when no install, running-game or update state
                // does, since those branches come first.
                _playBtn.IsEnabled = false;
                _playBtn.Opacity = 0.62;
                _playBtn.Background = new LinearGradientBrush(Hex("#27272A"), Hex("#18181B"), new Point(0, 0), new Point(1, 1));
                _playBtn.BorderBrush = BrushHex("#52525B");
                _playTri.Visibility = Visibility.Collapsed;
                _updateDownloadPath.Visibility = Visibility.Collapsed;
                _playBtnText.Text = L.T("Bakımda", "Maintenance");
            }
            else
            {
                _playBtn.IsEnabled = true;
                _playBtn.Opacity = 1.0;
                _playBtn.Background = new LinearGradientBrush(Hex("#C82028"), Hex("#8A141C"), new Point(0, 0), new Point(1, 1));
                _playBtn.BorderBrush = BrushHex("#E2B76B");
                // Only the ready-to-play state shows the play triangle.
                _playTri.Visibility = Visibility.Visible;
                _updateDownloadPath.Visibility = Visibility.Collapsed;
                _playBtnText.Text = L.T("Oyna", "Play");
            }
        }


        /// <summary>
        /// Copies the voice fields into their controls with _isUpdatingUi set, so
        /// OnVoiceSettingChanged ignores the change events these assignments raise. The finally
        /// clears the flag even if a control throws.
        /// </summary>
        private void RefreshVoiceControls()
        {
            _isUpdatingUi = true;
            try
            {
                if (_voiceEnabledChk != null) _voiceEnabledChk.IsChecked = _voiceEnabled;
                if (_voiceSelfMuteChk != null) _voiceSelfMuteChk.IsChecked = _voiceSelfMute;
                if (_voiceVolSlider != null) _voiceVolSlider.Value = _voiceMasterVol;
                if (_voiceVolLbl != null) _voiceVolLbl.Text = L.T("PARTİ ÇIKIŞ SES SEVİYESİ: %", "PARTY OUTPUT VOLUME: %") + _voiceMasterVol;

                if (_modePttBtn != null && _modeAutoBtn != null)
                {
                    // The selected mode button gets the highlight brushes and the other gets the
                    // neutral pair, so exactly one of the two is highlighted.
                    _modePttBtn.Background = _voicePtt ? BrushHex("#9E141B") : BrushHex("#1F222A");
                    _modePttBtn.Foreground = _voicePtt ? Brushes.White : BrushHex("#CBD5E1");
                    _modeAutoBtn.Background = !_voicePtt ? BrushHex("#9E141B") : BrushHex("#1F222A");
                    _modeAutoBtn.Foreground = !_voicePtt ? Brushes.White : BrushHex("#CBD5E1");
                }

                // The bind button is skipped while _isCapturingKey is set, so its text is
                // rewritten only once capture ends.
                if (_bindKeyBtn != null && !_isCapturingKey)
                {
                    _bindKeyBtn.Content = L.T("Bas-Konuş Tuşu: ", "Push-to-Talk Key: ") + FormatVkName(_voicePttVk) + L.T("   (Değiştirmek için Tıkla)", "   (Click to change)");
                    _bindKeyBtn.BorderBrush = BrushHex("#4E3C22");
                    _bindKeyBtn.Foreground = BrushHex("#E4E4E7");
                }

                if (_sideVoiceSummaryLbl != null)
                {
                    // For example, PTT bound to 0x56 reads Mode: Push-to-Talk (V), followed by the
                    // mute status and master volume on separate lines.
                    _sideVoiceSummaryLbl.Text =
                        L.T("Mod: ", "Mode: ") + (_voicePtt ? L.T("Bas-Konuş (", "Push-to-Talk (") + FormatVkName(_voicePttVk) + ")" : L.T("Oto (Ses Algılama)", "Auto (Voice Detect)")) +
                        L.T("\nDurum: ", "\nStatus: ") + (_voiceSelfMute ? L.T("Susturuldu", "Muted") : L.T("Mikrofon Açık", "Mic On")) +
                        L.T("\nGenel Ses: %", "\nMaster Volume: %") + _voiceMasterVol;
                }
                if (_sideQuickMuteBtn != null)
                {
                    _sideQuickMuteBtn.Content = _voiceSelfMute ? L.T("Mikrofonu Aç", "Unmute Mic") : L.T("Mikrofonu Sustur", "Mute Mic");
                }
            }
            finally
            {
                _isUpdatingUi = false;
            }
        }

        /// <summary>
        /// Handles the enable and self-mute checkboxes: it reads both boxes, persists them with
        /// SaveVoiceSettings, then repaints. The _isUpdatingUi guard stops that repaint from
        /// re-entering this handler.
        /// </summary>
        private void OnVoiceSettingChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUi) return;
            _voiceEnabled = _voiceEnabledChk.IsChecked == true;
            _voiceSelfMute = _voiceSelfMuteChk.IsChecked == true;
            SaveVoiceSettings();
            RefreshVoiceControls();
        }

        /// <summary>
        /// While a push-to-talk key is being captured, this handler swallows every key press so
        /// other controls don't see it. Escape cancels without changing the binding. Any other key
        /// with a positive virtual-key code becomes the new binding, is saved, and ends capture.
        /// Keys that map to 0 are swallowed but leave capture running.
        /// </summary>
        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_isCapturingKey) return;
            e.Handled = true;
            // Alt combinations and F10 arrive as Key.System with the real key in SystemKey, so
            // those keys can be bound too.
            Key key = (e.Key == Key.System) ? e.SystemKey : e.Key;
            if (key == Key.Escape)
            {
                _isCapturingKey = false;
                RefreshVoiceControls();
                return;
            }
            int vk = KeyInterop.VirtualKeyFromKey(key);
            if (vk > 0)
            {
                _voicePttVk = vk;
                _isCapturingKey = false;
                SaveVoiceSettings();
                RefreshVoiceControls();
            }
        }

        /// <summary>
        /// Lets the middle and both side mouse buttons act as push-to-talk, using the codes
        /// FormatVkName shows as Mouse3, Mouse4 and Mouse5. Left and right clicks are not handled,
        /// so they still reach the window during capture.
        /// </summary>
        private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isCapturingKey) return;
            int vk = 0;
            if (e.ChangedButton == MouseButton.XButton1) vk = 0x05;
            else if (e.ChangedButton == MouseButton.XButton2) vk = 0x06;
            else if (e.ChangedButton == MouseButton.Middle) vk = 0x04;

            if (vk != 0)
            {
                e.Handled = true;
                _voicePttVk = vk;
                _isCapturingKey = false;
                SaveVoiceSettings();
                RefreshVoiceControls();
            }
        }

        /// <summary>
        /// Turns a virtual-key code into a label. Letters and digits map to their own character,
        /// 0x70..0x7B to F1..F12, and a few keys and mouse buttons to fixed names. Anything else
        /// becomes VK- plus the decimal code, for example 0xDB gives VK-219.
        /// </summary>
        private static string FormatVkName(int vk)
        {
            if (vk >= 0x41 && vk <= 0x5A) return ((char)vk).ToString();
            if (vk >= 0x30 && vk <= 0x39) return ((char)vk).ToString();
            // For example, 0x7B gives 0x7B - 0x70 + 1 = 12, so F12.
            if (vk >= 0x70 && vk <= 0x7B) return "F" + (vk - 0x70 + 1);
            switch (vk)
            {
                case 0x04: return "Mouse3";
                case 0x05: return "Mouse4";
                case 0x06: return "Mouse5";
                case 0x20: return "Space";
                case 0x09: return "Tab";
                case 0x14: return "CapsLock";
                // Generic and left-side modifier codes share the left label, so a generic Shift
                // shows as Left Shift.
                case 0x10: case 0xA0: return L.T("Sol Shift", "Left Shift");
                case 0xA1: return L.T("Sağ Shift", "Right Shift");
                case 0x11: case 0xA2: return L.T("Sol Ctrl", "Left Ctrl");
                case 0xA3: return L.T("Sağ Ctrl", "Right Ctrl");
                case 0x12: case 0xA4: return L.T("Sol Alt", "Left Alt");
                case 0xA5: return L.T("Sağ Alt", "Right Alt");
                case 0xC0: return "~";
                default: return "VK-" + vk;
            }
        }

        /// <summary>
        /// Tick handler that advances the ember effect on every call. While the mic test runs, it
        /// also copies _micLevelPct and _micTxActive, written by the test thread, into the level
        /// bar and the status label.
        /// </summary>
        private void OnUiFastTick(object sender, EventArgs e)
        {
            UpdateBattleEmbers();
            if (!_micTestRunning) return;
            _micLevelBar.Value = _micLevelPct;
            if (_micTxActive)
            {
                _micTxStateLbl.Text = _voicePtt ? L.T("Durum: BAS-KONUŞ AKTİF (Yayın Açık)", "Status: PUSH-TO-TALK ACTIVE (Transmitting)") : L.T("Durum: OTO ALGILAMA AKTİF (Yayın Açık)", "Status: AUTO DETECT ACTIVE (Transmitting)");
                _micTxStateLbl.Foreground = BrushHex("#4ADE80");
            }
            else
            {
                _micTxStateLbl.Text = _voicePtt
                    ? (L.T("Durum: Beklemede (", "Status: Standby (") + FormatVkName(_voicePttVk) + L.T(" tuşuna basın; Loopback açık)", " to talk; loopback on)"))
                    : L.T("Durum: Dinleniyor (Konuşun...)", "Status: Listening (Speak...)");
                _micTxStateLbl.Foreground = BrushHex("#A1A1AA");
            }
        }

        /// <summary>
        /// Starts a background thread that opens the capture device at 16 kHz mono 16-bit and, if
        /// possible, an output device for loopback. It then polls four capture buffers until
        /// _micTestRunning is cleared. A call while the test is already running does nothing. The
        /// thread reaches the UI only through shared fields and, when the device fails to open, a
        /// dispatched StopMicTest.
        /// </summary>
        private void StartMicTest()
        {
            if (_micTestRunning) return;
            _micTestRunning = true;
            _micTestBtn.Content = L.T("MİKROFON TESTİNİ DURDUR", "STOP MIC TEST");
            _micTestBtn.Background = BrushHex("#B91C1C");
            _micTestBtn.Foreground = Brushes.White;

            _micTestThread = new Thread(() =>
            {
                // Format tag 1 is PCM. 16000 samples/s × 2 bytes gives 32000 bytes/s, and a block
                // align of 2 is one 16-bit mono sample.
                var fmt = new WinMmAudio.WAVEFORMATEX
                {
                    wFormatTag = 1, nChannels = 1, nSamplesPerSec = 16000, nAvgBytesPerSec = 32000, nBlockAlign = 2, wBitsPerSample = 16, cbSize = 0
                };

                // Handles and pointers start at zero so the finally block can tell what was
                // actually allocated and release only that.
                IntPtr hIn = IntPtr.Zero;
                IntPtr hOut = IntPtr.Zero;
                IntPtr[] inBufs = new IntPtr[4];
                IntPtr[] inHdrPtrs = new IntPtr[4];
                IntPtr[] outBufs = new IntPtr[4];
                IntPtr[] outHdrPtrs = new IntPtr[4];
                int hdrSize = Marshal.SizeOf(typeof(WinMmAudio.WAVEHDR));
                bool outOpened = false;

                // Device indices are read once, so changing the selection mid-test takes effect
                // only on the next start.
                int inIdx = _voiceInDev;
                int outIdx = _voiceOutDev;

                try
                {
                    int res = WinMmAudio.waveInOpen(out hIn, inIdx, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
                    if (res != 0)
                    {
                        // If the chosen device fails, this retries with -1, the WinMM wave mapper,
                        // unless -1 was already the choice. If that also fails, it shows an error
                        // and stops the test on the UI thread.
                        if (inIdx == -1 || WinMmAudio.waveInOpen(out hIn, -1, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0)
                        {
                            Dispatcher.BeginInvoke(new Action(() => {
                                _micTxStateLbl.Text = L.T("Mikrofon aygıtı açılamadı!", "Could not open the microphone device!");
                                _micTxStateLbl.Foreground = BrushHex("#FF6B6B");
                                StopMicTest();
                            }));
                            return;
                        }
                    }

                    // Each capture buffer is 320 samples × 2 bytes = 640 bytes, which is 20 ms at
                    // 16 kHz. Headers live in unmanaged memory so the driver and this loop see the
                    // same flags. Each header is prepared and queued before capture starts.
                    for (int i = 0; i < 4; i++)
                    {
                        inBufs[i] = Marshal.AllocHGlobal(320 * 2);
                        var hdr = new WinMmAudio.WAVEHDR { lpData = inBufs[i], dwBufferLength = (uint)(320 * 2) };
                        inHdrPtrs[i] = Marshal.AllocHGlobal(hdrSize);
                        Marshal.StructureToPtr(hdr, inHdrPtrs[i], false);
                        WinMmAudio.waveInPrepareHeader(hIn, inHdrPtrs[i], hdrSize);
                        WinMmAudio.waveInAddBuffer(hIn, inHdrPtrs[i], hdrSize);
                    }
                    WinMmAudio.waveInStart(hIn);

                    // Failing to open output is not fatal: levels are still measured and only
                    // loopback is skipped.
                    int outRes = WinMmAudio.waveOutOpen(out hOut, outIdx, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
                    if (outRes != 0 && outIdx != -1)
                    {
                        outRes = WinMmAudio.waveOutOpen(out hOut, -1, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
                    }

                    if (outRes == 0 && hOut != IntPtr.Zero)
                    {
                        outOpened = true;
                        // Output buffers are first queued with silence, so all four come back
                        // marked done and can then be reused for loopback.
                        byte[] silence = new byte[320 * 2];
                        for (int i = 0; i < 4; i++)
                        {
                            outBufs[i] = Marshal.AllocHGlobal(320 * 2);
                            Marshal.Copy(silence, 0, outBufs[i], silence.Length);
                            var hdr = new WinMmAudio.WAVEHDR { lpData = outBufs[i], dwBufferLength = (uint)(320 * 2) };
                            outHdrPtrs[i] = Marshal.AllocHGlobal(hdrSize);
                            Marshal.StructureToPtr(hdr, outHdrPtrs[i], false);
                            WinMmAudio.waveOutPrepareHeader(hOut, outHdrPtrs[i], hdrSize);
                            WinMmAudio.waveOutWrite(hOut, outHdrPtrs[i], hdrSize);
                        }
                    }

                    var samples = new short[320];
                    int outRotIdx = 0;

                    // Polls instead of using callbacks: each pass reads every capture header back
                    // from unmanaged memory and handles those the driver has marked done (flag bit
                    // 1).
                    while (_micTestRunning)
                    {
                        bool processedAny = false;
                        for (int i = 0; i < 4; i++)
                        {
                            var hdr = (WinMmAudio.WAVEHDR)Marshal.PtrToStructure(inHdrPtrs[i], typeof(WinMmAudio.WAVEHDR));
                            if ((hdr.dwFlags & 1u) != 0)
                            {
                                processedAny = true;
                                // Bytes recorded / 2 gives the sample count, capped at the 320 the
                                // array holds.
                                int nSamples = (int)(hdr.dwBytesRecorded / 2);
                                if (nSamples > 320) nSamples = 320;
                                if (nSamples > 0)
                                {
                                    Marshal.Copy(hdr.lpData, samples, 0, nSamples);
                                    int maxAbs = 0;
                                    for (int j = 0; j < nSamples; j++)
                                    {
                                        int abs = samples[j] < 0 ? -samples[j] : samples[j];
                                        if (abs > maxAbs) maxAbs = abs;
                                    }
                                    // The peak maps linearly to a 0–100 meter that saturates at
                                    // 7000. For example, a peak of 3500 gives 50, and anything
                                    // from 7000 up shows 100.
                                    int pct = maxAbs * 100 / 7000;
                                    if (pct > 100) pct = 100;
                                    _micLevelPct = pct;

                                    // The high bit (0x8000) of GetAsyncKeyState means the bound
                                    // key is down now. In auto mode pttActive is always true and
                                    // transmitting needs a peak above 250 instead, while in PTT
                                    // mode the key alone decides. Self-mute blocks both modes.
                                    bool pttActive = !_voicePtt || (GetAsyncKeyState(_voicePttVk) & 0x8000) != 0;
                                    _micTxActive = !_voiceSelfMute && pttActive && (_voicePtt || maxAbs > 250);

                                    if (_micLoopback && !_voiceSelfMute)
                                    {
                                        if (outOpened)
                                        {
                                            // Starting at the rotation index, takes the first
                                            // output buffer the driver has finished with. If none
                                            // is free, this block of audio is not played back, and
                                            // capture continues without waiting.
                                            for (int k = 0; k < 4; k++)
                                            {
                                                int idx = (outRotIdx + k) % 4;
                                                var outHdr = (WinMmAudio.WAVEHDR)Marshal.PtrToStructure(outHdrPtrs[idx], typeof(WinMmAudio.WAVEHDR));
                                                if ((outHdr.dwFlags & 1u) != 0)
                                                {
                                                    for (int j = 0; j < nSamples; j++)
                                                    {
                                                        // Doubles each sample and clamps it to 16 bits:
                                                        // 20000 becomes 40000, which clamps to 32767, and
                                                        // -20000 clamps to -32768. Overwriting samples is
                                                        // harmless here because the level was already
                                                        // computed.
                                                        int doubled = samples[j] * 2;
                                                        if (doubled > 32767) doubled = 32767; else if (doubled < -32768) doubled = -32768;
                                                        samples[j] = (short)doubled;
                                                    }
                                                    Marshal.Copy(samples, 0, outBufs[idx], nSamples);
                                                    // Only the recorded length is played. The done bit
                                                    // is cleared before the header is written back and
                                                    // resubmitted.
                                                    outHdr.dwBufferLength = (uint)(nSamples * 2);
                                                    outHdr.dwFlags &= ~1u;
                                                    Marshal.StructureToPtr(outHdr, outHdrPtrs[idx], false);
                                                    WinMmAudio.waveOutWrite(hOut, outHdrPtrs[idx], hdrSize);
                                                    // The next search starts after the buffer just used,
                                                    // so output buffers are reused in turn.
                                                    outRotIdx = (idx + 1) % 4;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                // Every done capture buffer, even one with no samples, is cleared
                                // and requeued, so the driver keeps getting buffers to fill.
                                hdr.dwFlags &= ~1u;
                                Marshal.StructureToPtr(hdr, inHdrPtrs[i], false);
                                WinMmAudio.waveInAddBuffer(hIn, inHdrPtrs[i], hdrSize);
                            }
                        }
                        // Sleeps 5 ms only after a pass that found no finished buffer, so the loop
                        // doesn't spin.
                        if (!processedAny)
                            Thread.Sleep(5);
                    }
                }
                catch { }
                finally
                {
                    // Stop and reset return every queued buffer from the driver first, because
                    // buffers must be back from the driver before their headers are unprepared and
                    // their memory freed.
                    if (hIn != IntPtr.Zero)
                    {
                        WinMmAudio.waveInStop(hIn);
                        WinMmAudio.waveInReset(hIn);
                        for (int i = 0; i < 4; i++)
                        {
                            if (inHdrPtrs[i] != IntPtr.Zero)
                            {
                                WinMmAudio.waveInUnprepareHeader(hIn, inHdrPtrs[i], hdrSize);
                                Marshal.FreeHGlobal(inHdrPtrs[i]);
                            }
                            if (inBufs[i] != IntPtr.Zero) Marshal.FreeHGlobal(inBufs[i]);
                        }
                        WinMmAudio.waveInClose(hIn);
                    }
                    if (hOut != IntPtr.Zero)
                    {
                        WinMmAudio.waveOutReset(hOut);
                        for (int i = 0; i < 4; i++)
                        {
                            if (outHdrPtrs[i] != IntPtr.Zero)
                            {
                                WinMmAudio.waveOutUnprepareHeader(hOut, outHdrPtrs[i], hdrSize);
                                Marshal.FreeHGlobal(outHdrPtrs[i]);
                            }
                            if (outBufs[i] != IntPtr.Zero) Marshal.FreeHGlobal(outBufs[i]);
                        }
                        WinMmAudio.waveOutClose(hOut);
                    }
                    // The shared meter fields are zeroed on every exit path, so the UI stops
                    // showing activity once the thread ends.
                    _micLevelPct = 0;
                    _micTxActive = false;
                }
            }) { IsBackground = true };

            _micTestThread.Start();
        }

        /// <summary>
        /// Clears _micTestRunning, which the test loop checks on each pass, and resets the button,
        /// meter and label at once. The thread's finally block releases the devices after its loop
        /// exits.
        /// </summary>
        private void StopMicTest()
        {
            _micTestRunning = false;
            if (_micTestBtn != null)
            {
                _micTestBtn.Content = L.T("MİKROFON TESTİNİ BAŞLAT", "START MIC TEST");
                _micTestBtn.Background = BrushHex("#C8923E");
                _micTestBtn.Foreground = BrushHex("#0B0A08");
            }
            if (_micLevelBar != null) _micLevelBar.Value = 0;
            if (_micTxStateLbl != null)
            {
                _micTxStateLbl.Text = L.T("Durum: Test kapalı", "Status: Test off");
                _micTxStateLbl.Foreground = BrushHex("#9CA3AF");
            }
        }

        /// <summary>
        /// Checks the suspect name on the UI thread and shows a sending status. It then sends one
        /// SUBMIT_REPORT line through AskRelay on the thread pool. The result is shown back on the
        /// UI thread, and on success the form is cleared and the list is reloaded.
        /// </summary>
        private void SubmitReportAsync()
        {
            string suspect = (_repSuspectBox.Text ?? "").Trim();
            string category = _repCategoryCombo.SelectedItem != null ? _repCategoryCombo.SelectedItem.ToString() : L.T("Genel", "General");
            string details = (_repDetailsBox.Text ?? "").Trim();

            // Appends the current voice mode to the details, for example " [SesMod=PTT]".
            if (_repIncludeVoiceChk.IsChecked == true)
            {
                details += " [SesMod=" + (_voicePtt ? "PTT" : "Oto") + "]";
            }

            if (string.IsNullOrEmpty(suspect))
            {
                _repStatusLbl.Text = L.T("Lütfen şüpheli karakter adını yazınız.", "Please enter the suspect's character name.");
                _repStatusLbl.Foreground = BrushHex("#FF6B6B");
                _repStatusLbl.Visibility = Visibility.Visible;
                return;
            }

            // Without an active id, the report is sent with the localized guest name as reporter.
            string reporter = string.IsNullOrEmpty(_activeId) ? L.T("Misafir", "Guest") : _activeId;
            _repStatusLbl.Text = L.T("Rapor gönderiliyor...", "Sending report...");
            _repStatusLbl.Foreground = BrushHex("#A1A1AA");
            _repStatusLbl.Visibility = Visibility.Visible;

            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                bool ok = false;
                try
                {
                    // Fields are passed through SanitizeRelayField and joined with |. Success means
                    // a reply starting with REPORT_OK, and a null reply or an exception counts as
                    // failure.
                    var resp = AskRelay("SUBMIT_REPORT|" + SanitizeRelayField(reporter) + "|" + SanitizeRelayField(suspect) + "|" + SanitizeRelayField(category) + "|" + SanitizeRelayField(details));
                    ok = resp != null && resp.StartsWith("REPORT_OK");
                }
                catch { ok = false; }

                Dispatcher.BeginInvoke(new Action(delegate
                {
                    _repStatusLbl.Text = ok ? L.T("Raporunuz sunucuya iletildi. Teşekkürler!", "Your report has been submitted. Thank you!") : L.T("Rapor gönderilemedi. Sunucu bağlantınızı kontrol edip tekrar deneyin.", "Could not send the report. Check your server link and try again.");
                    _repStatusLbl.Foreground = ok ? BrushHex("#4ADE80") : BrushHex("#FF6B6B");
                    if (ok)
                    {
                        _repSuspectBox.Text = "";
                        _repDetailsBox.Text = "";
                        RefreshReportListAsync();
                    }
                }));
            });
        }

        /// <summary>
        /// Requests the active user's reports with LIST_REPORTS on the thread pool and rebuilds the
        /// list on the UI thread. An empty id sends an empty field. Any failure is swallowed and
        /// leaves the list as it was.
        /// </summary>
        private void RefreshReportListAsync()
        {
            string reporter = string.IsNullOrEmpty(_activeId) ? "" : _activeId;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    List<string> rows = ReadRelayList("LIST_REPORTS|" + SanitizeRelayField(reporter));
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // The list panel may not exist yet, in which case the result is dropped.
                        if (_repListStack == null) return;
                        _repListStack.Children.Clear();
                        // With no rows, a placeholder message is shown instead of an empty panel.
                        if (rows.Count == 0)
                        {
                            _repListStack.Children.Add(new TextBlock { Text = L.T("Henüz gönderilmiş rapor yok.", "No reports sent yet."), Foreground = BrushHex("#71717A"), FontSize = 12, Margin = new Thickness(4, 12, 4, 4) });
                            return;
                        }
                        foreach (string line in rows)
                        {
                            // Each row is pipe-separated and needs at least seven fields; shorter
                            // rows are skipped. Field 0 is not shown. Fields 1 and 2 form the
                            // title, 4 sits at the right, 3 and 5 make the sub-line, and 6 is the
                            // body text.
                            string[] p = line.Split('|');
                            if (p.Length < 7) continue;
                            Border row = new Border { Background = BrushHex("#181922"), BorderBrush = BrushHex("#342C20"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8) };
                            StackPanel sp = new StackPanel();
                            DockPanel head = new DockPanel();
                            head.Children.Add(new TextBlock { Text = p[1] + "  •  " + p[2], Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.Bold });
                            head.Children.Add(new TextBlock { Text = p[4], Foreground = BrushHex("#E2B76B"), FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right });
                            sp.Children.Add(head);
                            sp.Children.Add(new TextBlock { Text = p[3] + "  (" + p[5] + ")", Foreground = BrushHex("#A1A1AA"), FontSize = 10.5, Margin = new Thickness(0, 2, 0, 2) });
                            sp.Children.Add(new TextBlock { Text = p[6], Foreground = BrushHex("#D4D4D8"), FontSize = 11, TextWrapping = TextWrapping.Wrap });
                            row.Child = sp;
                            _repListStack.Children.Add(row);
                        }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Connects to the relay over TCP, waiting at most 1000 ms for the connect. It writes one
        /// command line and collects reply lines until END or until the stream closes. It returns
        /// an empty list if the connect times out, and whatever was read so far if any later step
        /// throws, a reply line that takes over 5 seconds included.
        /// </summary>
        private static List<string> ReadRelayList(string cmdLine)
        {
            var result = new List<string>();
            try
            {
                using (var tcp = new TcpClient())
                {
                    var ar = tcp.BeginConnect(GetServerEndpoint(), RelayPort, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(1000) && tcp.Connected)
                    {
                        tcp.ReceiveTimeout = 5000;
                        using (var ns = tcp.GetStream())
                        using (var writer = new StreamWriter(ns, new UTF8Encoding(false)) { AutoFlush = true })
                        using (var reader = new StreamReader(ns, Encoding.UTF8))
                        {
                            // AutoFlush sends this line at once, and the UTF-8 encoding without a
                            // byte-order mark puts no extra bytes in front of it.
                            writer.WriteLine(cmdLine);
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // END itself is not added to the result.
                                if (line == "END") break;
                                result.Add(line);
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }
    }
}
