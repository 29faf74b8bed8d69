/*
 * Region detection and the server chip. StartRegionDetectionAsync measures, on a pool thread, the
 * gateway round trip and the ping of every server node that names a host, using no outside
 * service. Back on the UI thread it stores the measured pings, takes the lowest-ping node as the
 * player's region when the cached location is missing or stale (GeoTime older than GeoCacheHours),
 * keeps that location in the "Launcher" INI section, and lets RecomputeServerMetrics pick the
 * nearest and fastest node before the chip is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenbeTec
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// A cached location younger than this many hours is kept; pings are measured anyway.
        /// </summary>
        private const int GeoCacheHours = 24;

        /// <summary>
        /// Starts one background measurement; a call while one runs is ignored.
        /// </summary>
        private void StartRegionDetectionAsync()
        {
            if (_regionBusy) return;
            _regionBusy = true;
            var nodes = new List<GameServerNode>();
            foreach (GameServerNode n in _serverNodes)
                if (!n.IsSeparator && !string.IsNullOrEmpty(n.Host)) nodes.Add(n);
            long geoTime = GetPrivateProfileIntA("Launcher", "GeoTime", 0, _iniPath);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool fresh = !double.IsNaN(_geoLat) && geoTime > 0 && now - geoTime < GeoCacheHours * 3600L;
            ThreadPool.QueueUserWorkItem(delegate
            {
                int gatewayMs = -1;
                var pings = new int[nodes.Count];
                try
                {
                    gatewayMs = TcpRttMs(GetServerEndpoint(), GatewayPort, 1500);
                    Parallel.For(0, nodes.Count, new ParallelOptions { MaxDegreeOfParallelism = 8 },
                        i => pings[i] = MeasureNodeMs(nodes[i].Host, nodes[i].Port));
                }
                catch { }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    try
                    {
                        _gatewayRttMs = gatewayMs;
                        GameServerNode best = null;
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            if (pings[i] < 0) continue;
                            nodes[i].PingMs = pings[i];
                            nodes[i].PingMeasured = true;
                            if (best == null || pings[i] < best.PingMs) best = nodes[i];
                        }
                        if (!fresh && best != null)
                        {
                            _geoLat = best.Lat; _geoLon = best.Lon;
                            _geoCity = best.CityName ?? ""; _geoCountry = best.FlagCode ?? ""; _geoSource = "ping";
                            WritePrivateProfileStringA("Launcher", "GeoLat", _geoLat.ToString("R", CultureInfo.InvariantCulture), _iniPath);
                            WritePrivateProfileStringA("Launcher", "GeoLon", _geoLon.ToString("R", CultureInfo.InvariantCulture), _iniPath);
                            WritePrivateProfileStringA("Launcher", "GeoCity", _geoCity, _iniPath);
                            WritePrivateProfileStringA("Launcher", "GeoCountry", _geoCountry, _iniPath);
                            WritePrivateProfileStringA("Launcher", "GeoSource", _geoSource, _iniPath);
                            WritePrivateProfileStringA("Launcher", "GeoTime", now.ToString(CultureInfo.InvariantCulture), _iniPath);
                        }
                        RecomputeServerMetrics();
                        if (_selectedServer == null && _serverNodes.Count > 0) _selectedServer = _serverNodes[0];
                        if (_serverListPopup != null && _serverListPopup.Visibility == Visibility.Visible) RebuildServerListItems();
                        RefreshServerChipUi();
                        RefreshWarStatsStrip();
                    }
                    catch { }
                    finally { _regionBusy = false; }
                }));
            });
        }

        /// <summary>
        /// Milliseconds for a TCP connect to host:port, or -1 on failure or timeout.
        /// </summary>
        private static int TcpRttMs(string host, int port, int timeoutMs)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return -1;
                    tcp.EndConnect(ar);
                    return (int)Math.Max(1, sw.ElapsedMilliseconds);
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// TCP connect time when the node names a port, otherwise an ICMP echo; -1 when both fail.
        /// </summary>
        private static int MeasureNodeMs(string host, int port)
        {
            int ms = port > 0 ? TcpRttMs(host, port, 1200) : -1;
            if (ms >= 0) return ms;
            try
            {
                using (var pinger = new Ping())
                {
                    PingReply reply = pinger.Send(host, 1200);
                    if (reply != null && reply.Status == IPStatus.Success) return (int)Math.Max(1, reply.RoundtripTime);
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Reads the cached location; a missing or unparsable coordinate leaves both as NaN.
        /// </summary>
        private void LoadGeoCache()
        {
            Func<string, string> get = key =>
            {
                var sb = new StringBuilder(128);
                GetPrivateProfileStringA("Launcher", key, "", sb, 128, _iniPath);
                return sb.ToString().Trim();
            };
            double lat, lon;
            if (double.TryParse(get("GeoLat"), NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                && double.TryParse(get("GeoLon"), NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
            {
                _geoLat = lat; _geoLon = lon;
            }
            else { _geoLat = double.NaN; _geoLon = double.NaN; }
            _geoCity = get("GeoCity");
            _geoCountry = get("GeoCountry");
            _geoSource = get("GeoSource");
        }

        /// <summary>
        /// Writes the selected node and whether it was picked by hand.
        /// </summary>
        private void PersistSelectedServer(bool manual)
        {
            _serverManual = manual;
            WritePrivateProfileStringA("Launcher", "ServerManual", manual ? "1" : "0", _iniPath);
            if (_selectedServer == null) return;
            WritePrivateProfileStringA("Launcher", "SelectedServer", _selectedServer.FullName ?? "", _iniPath);
            WritePrivateProfileStringA("Launcher", "SelectedServerCity", _selectedServer.CityName ?? "", _iniPath);
            WritePrivateProfileStringA("Launcher", "SelectedServerFlag", _selectedServer.FlagCode ?? "", _iniPath);
        }

        private string ServerDisplayName(GameServerNode n)
        {
            if (n == null) return "-";
            string tr = string.IsNullOrEmpty(n.NameTr) ? n.FullName : n.NameTr;
            string en = string.IsNullOrEmpty(n.NameEn) ? n.FullName : n.NameEn;
            return L.T(tr ?? n.CityName ?? "-", en ?? n.CityName ?? "-");
        }

        /// <summary>
        /// Fills the chip's flag and ping badge. The status text and diamond are rewritten only when
        /// no install, update or patch message owns them.
        /// </summary>
        private void RefreshServerChipUi()
        {
            GameServerNode n = _selectedServer;
            string ping = n != null && n.PingMs >= 0 ? (n.PingMeasured ? "" : "~") + n.PingMs + " ms" : "";
            if (_serverFlagHost != null)
            {
                _serverFlagHost.Children.Clear();
                if (n != null) _serverFlagHost.Children.Add(MakeCountryFlagBadge(n.FlagCode));
            }
            if (_serverChipBadgeLbl != null) _serverChipBadgeLbl.Text = ping;
            if (_statusSubLbl != null && !_needsInstall && !_hasPendingUpdate && !_isPatchBusy)
            {
                if (!_hasServerStatusProbe)
                {
                    _statusSubLbl.Text = L.T("Sunucu aranıyor...", "Finding server...");
                    if (_statusDiamond != null) _statusDiamond.Fill = BrushHex("#A1A1AA");
                }
                else if (!_serverOnline)
                {
                    _statusSubLbl.Text = L.T("Sunucu bakımda", "Server under maintenance");
                    if (_statusDiamond != null) _statusDiamond.Fill = BrushHex("#EF4444");
                }
                else
                {
                    _statusSubLbl.Text = n != null ? ServerDisplayName(n) : L.T("Sunucu çevrimiçi", "Server online");
                    if (_statusDiamond != null) _statusDiamond.Fill = BrushHex(GetServerStatusColorHex(n != null ? LevelFromMs(n.PingMs) : "green"));
                }
            }
            if (_serverChipBtn != null)
                _serverChipBtn.ToolTip = (n != null ? ServerDisplayName(n) + (ping.Length > 0 ? " • " + ping : "") + "\n" : "")
                    + (_serverManual ? L.T("Elle seçildi", "Manual") : L.T("Otomatik (en düşük ms)", "Automatic (lowest ms)"));
            if (_serverPopupGeoLbl != null)
                _serverPopupGeoLbl.Text = string.IsNullOrEmpty(_geoCity) ? L.T("Konum: bilinmiyor", "Location: unknown")
                    : L.T("Konum: ", "Location: ") + _geoCity + ", " + _geoCountry + " (" + _geoSource + ")";
        }

        /// <summary>
        /// A small drawn badge with the two-letter country code; no image files.
        /// </summary>
        private UIElement MakeCountryFlagBadge(string flagCode)
        {
            string code = string.IsNullOrWhiteSpace(flagCode) ? "??" : flagCode.Trim().ToUpperInvariant();
            if (code.Length > 2) code = code.Substring(0, 2);
            return new Border
            {
                CornerRadius = new CornerRadius(3),
                Background = BrushHex("#2A2218"),
                BorderBrush = BrushHex("#B8944F"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 0, 4, 0),
                MinWidth = 22,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = code,
                Child = new TextBlock
                {
                    Text = code,
                    Foreground = BrushHex("#F8E2A6"),
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }
    }
}
