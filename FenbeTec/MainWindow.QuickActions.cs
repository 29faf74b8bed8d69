/*
 * Builds part of the launcher's main window: a three-column status strip, a four-column grid of
 * quick-action tiles, and the ranked list of regional servers. The quick actions are folder
 * opening, repair, force close, settings backup and restore, cache clearing and diagnostics, and
 * each reports its result through a toast. BuildWarStatsStrip stores its labels in fields that
 * RefreshWarStatsStrip later rewrites from the shared _serverOnline, _hasServerStatusProbe and
 * _gatewayRttMs state. InitServerNodes fills _serverNodes from a text file or a built-in list,
 * restores the saved city, and calls RecomputeServerMetrics once coordinates are known. That call
 * estimates distance and ping, sorts the list and, unless the choice is manual, selects the
 * fastest node.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Resources;
using System.Windows.Shapes;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Primitives;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;

namespace FenbeTec {
public sealed partial class MainWindow : Window {

    /// <summary>
    /// Builds a pill-shaped action button. The template's corner radius of 18 is half the 36-unit
    /// height, so the ends are fully rounded.
    /// </summary>
    private Button MakeWarPillButton(string text, Action onClick) {
        var b = new Button {
            Height = 36,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 8, 8),
            Background = new SolidColorBrush(Color.FromArgb(215, 22, 16, 18)),
            Foreground = BrushHex("#F4D078"),
            BorderBrush = BrushHex("#8A6B36"),
            BorderThickness = new Thickness(1.5),
            FontSize = 12.5,
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // ClipToBounds keeps the animated line layer inside the rounded button area. The line
        // layer is added first so that it sits behind the caption.
        var grid = new Grid { ClipToBounds = true };
        grid.Children.Add(BuildAnimatedButtonLines(17, false, true));
        grid.Children.Add(new TextBlock {
            Text = text,
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        b.Content = grid;
        b.Template = MakeRoundedTemplate(18, true);
        // Hover swaps in a red border and a lighter fill. MouseLeave restores exactly the brushes
        // set above, so both handlers must change together if the base colours change.
        b.MouseEnter += (s, e) => {
            b.BorderBrush = BrushHex("#C82028");
            b.Background = new SolidColorBrush(Color.FromArgb(232, 36, 17, 20));
        };
        b.MouseLeave += (s, e) => {
            b.BorderBrush = BrushHex("#8A6B36");
            b.Background = new SolidColorBrush(Color.FromArgb(215, 22, 16, 18));
        };
        b.Click += (s, e) => onClick();
        return b;
    }

    /// <summary>
    /// Builds the status strip. It assigns _warStatServerDot, _warStatServerLbl, _warStatPingLbl
    /// and _warStatVersionLbl, which RefreshWarStatsStrip updates later, so it must run before any
    /// refresh can show data.
    /// </summary>
    private UIElement BuildWarStatsStrip() {
        var card = new Border {
            Margin = new Thickness(0, 6, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(210, 13, 10, 12)),
            BorderBrush = MakeRotatingWarBorderBrush(12, true, 185),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(0)
        };
        var root = new Grid { ClipToBounds = true };
        root.Children.Add(BuildInfinityWatermarkLayer(480, 64, 4, 0.065));

        var content = new Grid { Margin = new Thickness(12, 8, 12, 8) };
        root.Children.Add(content);
        // The three columns have no explicit width, so each takes an equal star share of the
        // strip.
        for (int i = 0; i < 3; i++) {
            content.ColumnDefinitions.Add(new ColumnDefinition());
        }

        // Creates one titled column in slot idx and adds it to the grid. Every column except the
        // first gets a 10-unit left gap.
        Func<int, string, StackPanel> makeCol = (idx, title) => {
            var stack = new StackPanel {
                Margin = new Thickness(idx == 0 ? 0 : 10, 0, 0, 0)
            };
            stack.Children.Add(new TextBlock {
                Text = title,
                Foreground = BrushHex("#A1A1AA"),
                FontSize = 9.5,
                FontWeight = FontWeights.Bold
            });
            Grid.SetColumn(stack, idx);
            content.Children.Add(stack);
            return stack;
        };

        var col1 = makeCol(0, L.T("CEPHE DURUMU", "FRONT STATUS"));
        var row1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        _warStatServerDot = new Ellipse {
            Width = 8, Height = 8,
            Fill = BrushHex("#71717A"),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Shows "..." until the first refresh replaces it.
        _warStatServerLbl = new TextBlock { Text = "...", Foreground = Brushes.White, FontSize = 12.5, FontWeight = FontWeights.Bold };
        row1.Children.Add(_warStatServerDot);
        row1.Children.Add(_warStatServerLbl);
        col1.Children.Add(row1);

        var col2 = makeCol(1, L.T("GECİKME (ÖLÇÜLEN)", "LATENCY (MEASURED)"));
        _warStatPingLbl = new TextBlock { Text = "...", Foreground = Brushes.White, FontSize = 12.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 0) };
        col2.Children.Add(_warStatPingLbl);

        var col3 = makeCol(2, L.T("İSTEMCİ SÜRÜMÜ", "CLIENT VERSION"));
        _warStatVersionLbl = new TextBlock { Text = "v1." + _localVersion, Foreground = Brushes.White, FontSize = 12.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 0) };
        col3.Children.Add(_warStatVersionLbl);

        card.Child = root;
        return card;
    }

    /// <summary>
    /// Rewrites the strip from current state and does nothing if the strip has not been built. Only
    /// the server label is checked because all four fields are assigned together in
    /// BuildWarStatsStrip.
    /// </summary>
    private void RefreshWarStatsStrip() {
        if (_warStatServerLbl == null) return;
        // Until a status probe has finished, the strip shows a neutral grey "Checking" instead of
        // guessing online or maintenance.
        if (!_hasServerStatusProbe) {
            _warStatServerLbl.Text = L.T("Denetleniyor", "Checking");
            _warStatServerDot.Fill = BrushHex("#71717A");
        } else {
            _warStatServerLbl.Text = _serverOnline ? L.T("Açık", "Online")
                                                   : L.T("Bakımda", "Maintenance");
            _warStatServerDot.Fill = _serverOnline ? BrushHex("#22C55E") : BrushHex("#EF4444");
        }
        // A negative RTT means no measurement, so a dash in grey is shown. Otherwise the colour
        // follows LevelFromMs: for example, 60 ms falls in the 46–90 band and is shown in amber.
        _warStatPingLbl.Text = _gatewayRttMs >= 0 ? _gatewayRttMs + " ms" : "—";
        _warStatPingLbl.Foreground = BrushHex(_gatewayRttMs < 0 ? "#A1A1AA"
            : GetServerStatusColorHex(LevelFromMs(_gatewayRttMs)));
        _warStatVersionLbl.Text = "v1." + _localVersion + (_hasPendingUpdate ? L.T(" (güncelleme var)", " (update ready)") : "");
    }

    /// <summary>
    /// Builds the quick actions card. Each of the eight tiles pairs a glyph, title and tooltip with
    /// its handler.
    /// </summary>
    private UIElement BuildQuickActionsPanel() {
        var container = new Border {
            Background = new SolidColorBrush(Color.FromArgb(228, 12, 10, 12)),
            BorderBrush = MakeRotatingWarBorderBrush(10, false, 195),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(0)
        };
        var root = new Grid { ClipToBounds = true };
        root.Children.Add(BuildInfinityWatermarkLayer(440, 146, 5, 0.075));

        var col = new StackPanel { Margin = new Thickness(10, 8, 10, 6) };
        col.Children.Add(new TextBlock {
            Text = L.T("⚒ CEPHANELİK • HIZLI İŞLEMLER", "⚒ ARMORY • QUICK ACTIONS"),
            Foreground = BrushHex("#E2B76B"), FontSize = 10.5, FontWeight = FontWeights.ExtraBold,
            Margin = new Thickness(2, 0, 0, 6)
        });
        // With four columns, the eight tiles form two rows. The fixed width of 420 gives each
        // column 105 units.
        var grid = new UniformGrid { Columns = 4, Width = 420 };
        grid.Children.Add(MakeQuickActionTile("📁", L.T("Oyun Klasörü", "Game Folder"),
            L.T("İstemci klasörünü aç", "Open the client folder"),
            () => OpenFolderSafe(_clientDir)));
        grid.Children.Add(MakeQuickActionTile("🖼", L.T("Ekran Görüntüleri", "Screenshots"),
            L.T("ScreenShot klasörünü aç", "Open the ScreenShot folder"),
            () => OpenFolderSafe(Path.Combine(_clientDir, "ScreenShot"))));
        grid.Children.Add(MakeQuickActionTile("🛠", L.T("Onar / Doğrula", "Repair / Verify"),
            L.T("Sürüm ve dil paketini yeniden denetle", "Re-check version and language pack"),
            RunRepairCheck));
        grid.Children.Add(MakeQuickActionTile("⛔", L.T("Oyunu Kapat", "Force Close"),
            L.T("Takılan oyun penceresini kapat", "Close a stuck game window"),
            ForceCloseGame));
        grid.Children.Add(MakeQuickActionTile("💾", L.T("Ayar Yedekle", "Back Up"),
            L.T("setting klasöründeki ayarları yedekle", "Back up files in the setting folder"),
            BackupSettings));
        grid.Children.Add(MakeQuickActionTile("♻", L.T("Geri Yükle", "Restore"),
            L.T("Son ayar yedeğini geri yükle", "Restore the latest settings backup"),
            RestoreSettings));
        grid.Children.Add(MakeQuickActionTile("🧹", L.T("Önbellek", "Cache"),
            L.T("Launcher önbelleğini temizle (video hariç)", "Clear launcher cache (keeps the video)"),
            ClearLauncherCache));
        grid.Children.Add(MakeQuickActionTile("📋", L.T("Tanı Kopyala", "Copy Diag"),
            L.T("Destek için sürüm, bölge ve ping bilgisini kopyala", "Copy version, region and ping info for support"),
            CopyDiagnostics));
        col.Children.Add(grid);
        root.Children.Add(col);
        container.Child = root;
        return container;
    }

    /// <summary>
    /// Builds one clickable tile from a Border rather than a Button, so clicks come from
    /// MouseLeftButtonUp and the tooltip comes from the tip argument.
    /// </summary>
    private Border MakeQuickActionTile(string glyph, string title, string tip, Action onClick) {
        var tile = new Border {
            Height = 52,
            Margin = new Thickness(3),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(224, 21, 18, 20)),
            BorderBrush = BrushHex("#3E2F22"),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = tip
        };
        var grid = new Grid { ClipToBounds = true };
        // The animated lines are added before the text stack so that they render underneath it.
        // The grid clips them to the tile.
        grid.Children.Add(BuildAnimatedButtonLines(7, false, true));
        var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        sp.Children.Add(new TextBlock {
            Text = glyph, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = BrushHex("#F4D078")
        });
        sp.Children.Add(new TextBlock {
            Text = title, FontSize = 10, FontWeight = FontWeights.Bold,
            Foreground = BrushHex("#E4E4E7"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        grid.Children.Add(sp);
        tile.Child = grid;
        tile.MouseEnter += (s, e) => { tile.BorderBrush = BrushHex("#C82028"); tile.Background = new SolidColorBrush(Color.FromArgb(235, 40, 20, 22)); };
        tile.MouseLeave += (s, e) => { tile.BorderBrush = BrushHex("#3E2F22"); tile.Background = new SolidColorBrush(Color.FromArgb(220, 24, 20, 22)); };
        // The event is marked handled before the action runs so that the release does not bubble
        // to enclosing elements.
        tile.MouseLeftButtonUp += (s, e) => { e.Handled = true; onClick(); };
        return tile;
    }

    /// <summary>
    /// Opens a folder in Explorer. A missing folder is created first, so Explorer opens that path.
    /// The path is quoted so that spaces survive as one argument, and any failure only shows a
    /// toast.
    /// </summary>
    private void OpenFolderSafe(string dir) {
        try {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
        } catch { ShowToast(L.T("Klasör açılamadı.", "Could not open the folder.")); }
    }

    /// <summary>
    /// Starts a repair pass, but only while no game process is running.
    /// </summary>
    private void RunRepairCheck() {
        if (Process.GetProcessesByName("zenvevex_client").Length > 0) {
            ShowToast(L.T("Onarım için önce oyunu kapatın.", "Close the game before repairing."));
            return;
        }
        // Dil paketi yalnız oyun kapalıyken takas edilebilir — hemen dene
        WritePrivateProfileStringA("PeldaVanHud", "PendingLangApply", "1", _iniPath);
        // The flag is written before the worker is queued, so the background call reads
        // PendingLangApply as set. It runs on the thread pool to keep the UI thread free.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate {
            ApplyPendingLanguageFromIniIfIdle();
        });
        // The flag is set before StartPatchCheckAsync so that the check it starts sees the
        // deep-verify request.
        _forceDeepVerify = true;
        StartPatchCheckAsync(false);
        ShowToast(L.T("Sürüm ve dil paketi yeniden denetleniyor...", "Re-checking version and language pack..."));
    }

    /// <summary>
    /// Kills every running game process after a Yes/No confirmation. With no game process it only
    /// shows a toast.
    /// </summary>
    private void ForceCloseGame() {
        Process[] procs = Process.GetProcessesByName("zenvevex_client");
        if (procs.Length == 0) {
            ShowToast(L.T("Açık oyun penceresi yok.", "No game window is open."));
            return;
        }
        MessageBoxResult r = MessageBox.Show(this,
            L.T("Açık oyun penceresi kapatılsın mı? Kaydedilmemiş oyun içi işlemler kaybolabilir.",
                "Close the running game window? Unsaved in-game actions may be lost."),
            "UXROAD", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
        if (r != MessageBoxResult.Yes) return;
        // Uses the process list captured before the dialog. Kill errors, such as a process that
        // already exited while the dialog was open, are swallowed so the remaining processes are
        // still attempted.
        foreach (Process p in procs) {
            try { p.Kill(); } catch { }
        }
        ShowToast(L.T("Oyun kapatıldı.", "Game closed."));
        // Lets the main call-to-action button update now that the game should be gone.
        RefreshPrimaryCtaState();
    }

    /// <summary>
    /// Backups live inside the setting folder. The top-level file scans there do not descend into
    /// it, so older backups are not copied into new ones.
    /// </summary>
    private string BackupRoot { get { return Path.Combine(_settingDir, "_launcher_backups"); } }

    /// <summary>
    /// Copies the named settings files and all Macro*.json files into a new timestamped folder and
    /// reports how many were copied.
    /// </summary>
    private void BackupSettings() {
        try {
            // The zero-padded, year-first stamp makes ordinal name order match creation order,
            // which RestoreSettings relies on. Two backups in the same second share one folder and
            // overwrite each other's files.
            string dir = Path.Combine(BackupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(dir);
            int copied = 0;
            foreach (string f in BackupFiles) {
                string src = Path.Combine(_settingDir, f);
                // Names in BackupFiles that do not exist are skipped and not counted. Any thrown
                // error ends the whole backup with a failure toast, and the folder may remain with
                // partial contents.
                if (!File.Exists(src)) continue;
                File.Copy(src, Path.Combine(dir, f), true);
                copied++;
            }
            // Makro şablonları (MacroN.json)
            foreach (string mp in Directory.GetFiles(_settingDir, "Macro*.json")) {
                File.Copy(mp, Path.Combine(dir, Path.GetFileName(mp)), true);
                copied++;
            }
            ShowToast(L.T("Ayarlar yedeklendi (" + copied + " dosya).", "Settings backed up (" + copied + " files)."));
        } catch { ShowToast(L.T("Yedekleme başarısız oldu.", "Backup failed.")); }
    }

    /// <summary>
    /// Restores the newest backup over the current settings, after confirmation, and then reloads
    /// in-memory state. It refuses to run while the game process is running.
    /// </summary>
    private void RestoreSettings() {
        if (Process.GetProcessesByName("zenvevex_client").Length > 0) {
            ShowToast(L.T("Geri yüklemeden önce oyunu kapatın.", "Close the game before restoring."));
            return;
        }
        try {
            if (!Directory.Exists(BackupRoot)) {
                ShowToast(L.T("Henüz yedek yok.", "No backup yet.")); return;
            }
            string[] dirs = Directory.GetDirectories(BackupRoot);
            if (dirs.Length == 0) {
                ShowToast(L.T("Henüz yedek yok.", "No backup yet.")); return;
            }
            // Sorting folder names ordinally puts the latest timestamp last. Any other subfolder
            // whose name sorts later would be chosen instead.
            Array.Sort(dirs, StringComparer.Ordinal);
            string latest = dirs[dirs.Length - 1];
            MessageBoxResult r = MessageBox.Show(this,
                L.T("Son yedek (" + Path.GetFileName(latest) + ") geri yüklensin mi? Mevcut ayarların üzerine yazılır.",
                    "Restore the latest backup (" + Path.GetFileName(latest) + ")? Current settings will be overwritten."),
                "UXROAD", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
            int copied = 0;
            // Copies only top-level files of the chosen backup, overwriting same-named files in
            // the setting folder. Files absent from the backup are left as they are.
            foreach (string src in Directory.GetFiles(latest)) {
                File.Copy(src, Path.Combine(_settingDir, Path.GetFileName(src)), true);
                copied++;
            }
            // Geri yüklenen ayarları belleğe yeniden oku.
            LoadState();
            // The language is set between the two loads and before the rebuild, so
            // RebuildUiForLanguage works with the _gameLang value present after reloading.
            L.Lang = _gameLang;
            LoadExtraState();
            RebuildUiForLanguage();
            ShowToast(L.T("Ayarlar geri yüklendi (" + copied + " dosya).", "Settings restored (" + copied + " files)."));
        } catch { ShowToast(L.T("Geri yükleme başarısız oldu.", "Restore failed.")); }
    }

    /// <summary>
    /// Deletes the top-level files in the per-user UXROAD folder under local application data,
    /// except the login video, and then triggers location detection again.
    /// </summary>
    private void ClearLauncherCache() {
        try {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UXROAD");
            int removed = 0;
            if (Directory.Exists(dir)) {
                foreach (string f in Directory.GetFiles(dir)) {
                    string name = Path.GetFileName(f);
                    // Giriş videosu önbellekte tutulur.
                    if (string.Equals(name, "login.mp4", StringComparison.OrdinalIgnoreCase)) continue;
                    // A file that cannot be deleted is skipped and not counted, so one locked file
                    // does not stop the rest.
                    try { File.Delete(f); removed++; } catch { }
                }
            }
            // A null value makes WritePrivateProfileString delete the GeoTime key from the
            // launcher section.
            WritePrivateProfileStringA("Launcher", "GeoTime", null, _iniPath);
            ShowToast(L.T("Önbellek temizlendi (" + removed + " dosya). Konum yeniden algılanacak.",
                "Cache cleared (" + removed + " files). Location will be re-detected."));
            StartRegionDetectionAsync();
        } catch { ShowToast(L.T("Önbellek temizlenemedi.", "Could not clear the cache.")); }
    }

    /// <summary>
    /// Builds a multi-line plain-text report of version, server, gateway RTT, region, location,
    /// language, OS and game state, then puts it on the clipboard.
    /// </summary>
    private void CopyDiagnostics() {
        var sb = new StringBuilder();
        sb.AppendLine("UXROAD Launcher diag " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.AppendLine("Client: v1." + _localVersion + (_hasPendingUpdate ? " (latest v" + _latestVersion + ")" : ""));
        sb.AppendLine("Server: " + (_serverOnline ? "online" : "offline") + ", gateway RTT: "
            + (_gatewayRttMs >= 0 ? _gatewayRttMs + " ms" : "n/a"));
        // The manual or auto tag is appended even when no server is selected, for example "-
        // [auto]".
        sb.AppendLine("Region: " + (_selectedServer != null
            ? _selectedServer.CityName + " (" + _selectedServer.FlagCode + ") ~" + _selectedServer.PingMs + " ms"
            : "-") + (_serverManual ? " [manual]" : " [auto]"));
        sb.AppendLine("Location: " + (string.IsNullOrEmpty(_geoCity) ? "-" : _geoCity + ", " + _geoCountry)
            + " via " + (string.IsNullOrEmpty(_geoSource) ? "-" : _geoSource));
        sb.AppendLine("Language: " + _gameLang + ", OS: " + Environment.OSVersion + ", 64-bit OS: " + Environment.Is64BitOperatingSystem);
        sb.AppendLine("Game running: " + (Process.GetProcessesByName("zenvevex_client").Length > 0));
        // Clipboard.SetText can throw when another program holds the clipboard. That case becomes
        // a toast instead of an exception.
        try {
            System.Windows.Clipboard.SetText(sb.ToString());
            ShowToast(L.T("Tanı bilgisi panoya kopyalandı.", "Diagnostic info copied to the clipboard."));
        } catch { ShowToast(L.T("Panoya kopyalanamadı.", "Could not copy to the clipboard.")); }
    }

    /// <summary>
    /// Rebuilds the server list. The built-in nodes are used only when the file loader returns
    /// false.
    /// </summary>
    private void InitServerNodes() {
        _serverNodes.Clear();
        if (!LoadServerNodesFromFile()) {
            AddNode("Türkiye - İstanbul", "Turkey - Istanbul", "Istanbul", "TR", 41.0082, 28.9784);
            AddNode("Türkiye - Ankara", "Turkey - Ankara", "Ankara", "TR", 39.9334, 32.8597);
            AddNode("Türkiye - İzmir", "Turkey - Izmir", "Izmir", "TR", 38.4237, 27.1428);
            AddNode("Türkiye - Bursa", "Turkey - Bursa", "Bursa", "TR", 40.1885, 29.0610);
            AddNode("Türkiye - Antalya", "Turkey - Antalya", "Antalya", "TR", 36.8969, 30.7133);
            AddNode("Türkiye - Samsun", "Turkey - Samsun", "Samsun", "TR", 41.2867, 36.33);
            AddNode("Türkiye - Trabzon", "Turkey - Trabzon", "Trabzon", "TR", 41.0027, 39.7168);
            AddNode("Türkiye - Adana", "Turkey - Adana", "Adana", "TR", 37.0000, 35.3213);
            AddNode("Azerbaycan - Bakü", "Azerbaijan - Baku", "Baku", "AZ", 40.4093, 49.8671);
            AddNode("Bulgaristan - Sofya", "Bulgaria - Sofia", "Sofia", "BG", 42.6977, 23.3219);
            AddNode("Romanya - Bükreş", "Romania - Bucharest", "Bucharest", "RO", 44.4268, 26.1025);
            AddNode("Polonya - Varşova", "Poland - Warsaw", "Warsaw", "PL", 52.2297, 21.0122);
            AddNode("Almanya - Frankfurt", "Germany - Frankfurt", "Frankfurt", "DE", 50.1109, 8.6821);
            AddNode("Hollanda - Amsterdam", "Netherlands - Amsterdam", "Amsterdam", "NL", 52.3676, 4.9041);
            AddNode("Fransa - Strazburg", "France - Strasbourg", "Strasbourg", "FR", 48.5734, 7.7521);
            AddNode("Fransa - Paris", "France - Paris", "Paris", "FR", 48.8566, 2.3522);
            AddNode("İtalya - Milano", "Italy - Milan", "Milan", "IT", 45.4642, 9.19);
            AddNode("Birleşik Krallık - Londra", "United Kingdom - London", "London", "GB", 51.5072, -0.1276);
        }

        var sb = new StringBuilder(128);
        // Reads up to 128 characters of the saved city from the ini and matches it
        // case-insensitively against CityName, taking the first match.
        GetPrivateProfileStringA("Launcher", "SelectedServerCity", "", sb, 128, _iniPath);
        string savedCity = sb.ToString().Trim();
        _selectedServer = null;
        foreach (GameServerNode n in _serverNodes) {
            if (string.Equals(n.CityName, savedCity, StringComparison.OrdinalIgnoreCase)) { _selectedServer = n; break; }
        }
        // With a known latitude, metrics are computed now. If _serverManual is false, this may
        // replace the restored choice with the fastest node.
        if (!Double.IsNaN(_geoLat)) RecomputeServerMetrics();
        // Falls back to the first entry, which is the lowest estimated ping if the list was just
        // sorted.
        if (_selectedServer == null && _serverNodes.Count > 0) _selectedServer = _serverNodes[0];
    }

    /// <summary>
    /// Appends one node. The English name is also used as FullName, and PingMs of -1 marks the ping
    /// as unknown until RecomputeServerMetrics estimates it.
    /// </summary>
    private void AddNode(string nameTr, string nameEn, string city, string flag, double lat, double lon) {
        _serverNodes.Add(new GameServerNode {
            NameTr = nameTr, NameEn = nameEn, FullName = nameEn, CityName = city, FlagCode = flag,
            Lat = lat, Lon = lon, StatusLevel = "green", PingMs = -1
        });
    }

    /// <summary>
    /// Parses UxroadServers.txt as pipe-separated lines: Turkish name, English name, city, flag,
    /// latitude, longitude, and an optional host:port. It returns true only if at least one node
    /// was added.
    /// </summary>
    private bool LoadServerNodesFromFile() {
        try {
            string path = Path.Combine(_settingDir, "UxroadServers.txt");
            if (!File.Exists(path)) return false;
            int count = 0;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
                string line = raw.Trim();
                // Blank lines, lines starting with #, lines with fewer than six fields and lines
                // whose coordinates fail invariant-culture parsing are skipped without error.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] fields = line.Split('|');
                if (fields.Length < 6) continue;
                double lat, lon;
                if (!double.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)) continue;
                if (!double.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out lon)) continue;
                AddNode(fields[0].Trim(), fields[1].Trim(), fields[2].Trim(), fields[3].Trim().ToUpperInvariant(), lat, lon);
                // Opsiyonel 7. alan "host:port"
                if (fields.Length >= 7) {
                    string hostPort = fields[6].Trim();
                    // The last colon is used so that only the text after it is read as the port.
                    // colon > 0 requires a non-empty host, and a bad port leaves the node without
                    // Host and Port.
                    int colon = hostPort.LastIndexOf(':');
                    int port;
                    if (colon > 0 && int.TryParse(hostPort.Substring(colon + 1), out port)) {
                        _serverNodes[_serverNodes.Count - 1].Host = hostPort.Substring(0, colon);
                        _serverNodes[_serverNodes.Count - 1].Port = port;
                    }
                }
                count++;
            }
            return count > 0;
        } catch { return false; }
    }

    /// <summary>
    /// Great-circle distance in kilometres. 12742 is twice the mean Earth radius of 6371 km, and
    /// Math.Min keeps the Asin argument at or below 1 when rounding pushes it slightly over.
    /// </summary>
    private static double HaversineKm(double lat1, double lon1, double lat2, double lon2) {
        double dLat = (lat2 - lat1) * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double a = Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0)
                 + Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0)
                 * Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0);
        return 12742.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    /// <summary>
    /// Maps milliseconds to a colour level: 0–45 is green, 46–90 is orange, above 90 is red, and
    /// negative (unknown) is orange. For example, 45 gives green and 46 gives orange.
    /// </summary>
    private static string LevelFromMs(int ms) {
        if (ms < 0) return "orange";
        if (ms <= 45) return "green";
        if (ms <= 90) return "orange";
        return "red";
    }

    /// <summary>
    /// Any level other than red or orange, including an unexpected string, falls through to the
    /// green colour.
    /// </summary>
    private static string GetServerStatusColorHex(string level) {
        if (level == "red") return "#EF4444";
        if (level == "orange") return "#F59E0B";
        return "#22C55E";
    }

    /// <summary>
    /// Updates each non-separator node's distance, ping and status level, flags the nearest and the
    /// default node, sorts the list, and auto-selects a node unless the user chose one manually.
    /// </summary>
    private void RecomputeServerMetrics() {
        if (_serverNodes.Count == 0) return;
        bool hasGeo = !Double.IsNaN(_geoLat) && !Double.IsNaN(_geoLon);
        GameServerNode nearest = null, fastest = null;
        foreach (GameServerNode n in _serverNodes) {
            if (n.IsSeparator) continue;
            n.DistanceKm = hasGeo ? HaversineKm(_geoLat, _geoLon, n.Lat, n.Lon) : -1.0;
            // Measured pings are kept. Otherwise the estimate is 3 ms plus 1.5 ms per 100 km: a
            // node 1,000 km away gets 3 + 15 = 18 ms (green), and one 3,000 km away gets 48 ms
            // (orange).
            if (!n.PingMeasured) n.PingMs = hasGeo ? (int)Math.Round(3 + n.DistanceKm / 100.0 * 1.5) : -1;
            // A finished probe that reports the server offline turns every node red, whatever its
            // ping.
            n.StatusLevel = (_hasServerStatusProbe && !_serverOnline) ? "red" : LevelFromMs(n.PingMs);
            n.IsNearest = false; n.IsDefault = false;
            if (hasGeo && (nearest == null || n.DistanceKm < nearest.DistanceKm)) nearest = n;
            if (n.PingMs >= 0 && (fastest == null || n.PingMs < fastest.PingMs)) fastest = n;
        }
        if (nearest != null) nearest.IsNearest = true;
        // When no node has a ping, the nearest node becomes the default. Without coordinates and
        // without measured pings, both are null and no default is flagged.
        if (fastest == null) fastest = nearest;
        if (fastest != null) fastest.IsDefault = true;
        // Ping sırası; eşitlikte şehir adı
        _serverNodes.Sort(delegate (GameServerNode a, GameServerNode b) {
            // Unknown pings map to Int32.MaxValue so that those nodes sort last. Ties are broken
            // by city name, so equal pings come out in alphabetical order.
            int pa = a.PingMs < 0 ? Int32.MaxValue : a.PingMs;
            int pb = b.PingMs < 0 ? Int32.MaxValue : b.PingMs;
            int c = pa.CompareTo(pb);
            return c != 0 ? c : String.Compare(a.CityName, b.CityName, StringComparison.OrdinalIgnoreCase);
        });
        // Skipped when the user picked a server manually. Otherwise the fastest node becomes the
        // selection and is persisted.
        if (!_serverManual && fastest != null) {
            _selectedServer = fastest;
            PersistSelectedServer(false);
        }
    }
}
}
