/*
 * The main launcher window's core setup: the constructor, the Win32 imports, the single-instance
 * mutex release and hiding to and restoring from the tray. The constructor finds the client
 * folder, puts the session, account, friends and INI file paths under its setting folder, and
 * loads saved state. It then applies a forced logout, builds the window, starts the first network,
 * report, patch, region and chat work, and starts two UI-thread timers. Each path is set before
 * LoadState, so the load reads from the right folder. A forced logout runs after the load, so it
 * overrides any restored session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The value lies in the Win32 WM_APP range (0x8000 to 0xBFFF), which is kept for an
        /// application's private messages, so it cannot clash with a system message.
        /// </summary>
        private const int WM_APP_WAKE_ERR = 0x8101;

        #region Win32
        /// <summary>
        /// The A and W profile imports read and write the same INI format. The A variants pass
        /// strings through the system ANSI code page, while the W variants pass them as UTF-16.
        /// GetPrivateProfileIntA returns defVal when the key or the file is missing.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern int GetPrivateProfileIntA(string section, string key, int defVal, string file);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern int GetPrivateProfileStringA(string section, string key, string defVal, StringBuilder retVal, int size, string file);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern int WritePrivateProfileStringA(string section, string key, string val, string file);
        /// <summary>
        /// The high bit of the returned short is set while the key is held down at the time of the
        /// call, whether or not this window has focus.
        /// </summary>
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(Int32 vKey);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        private const int SW_RESTORE = 9;
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        /// <summary>
        /// FindWindowW finds a top-level window by class name or title. PostMessageW then queues a
        /// message to it and returns without waiting for the message to be handled.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindowW(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")] private static extern bool PostMessageW(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern int GetPrivateProfileStringW(string section, string key, string defVal, StringBuilder retVal, int size, string file);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool WritePrivateProfileStringW(string section, string key, string val, string file);
        #endregion
        
        private const string LanServer = "";
        private const int GatewayPort = 15780;
        private const int RelayPort = 15999;

        /// <summary>
        /// Returns the stored ServerEndpoint value as it stands. It does not call
        /// ResolveServerEndpoint, so it does no new lookup.
        /// </summary>
        private static string GetServerEndpoint()
        {
            return ServerEndpoint;
        }

        /// <summary>
        /// Asks UxInstallCipher for the host on every call, with no caching in this method.
        /// </summary>
        private static string ResolveServerEndpoint()
        {
            return UxInstallCipher.GetServerHost();
        }
        private const string DeepVerifyRev = "509";
        /// <summary>
        /// Builds a new array on each call, so a caller that changes it affects no other caller.
        /// The single base is the first line of HttpPatchBase.txt beside the launcher, or the
        /// public patch folder when that file is missing.
        /// </summary>
        private static string[] HttpPatchBases()
        {
            string configuredBase = UxInstallCipher.ReadSetting("HttpPatchBase.txt");
            return new string[] { configuredBase.Length > 0 ? configuredBase : "https://gamehub.example/setup/patch/" };
        }
        private const string CrashReportUrl = "https://gamehub.example/api/v1/launcher/crash.php";
        private const string ProfileApiUrl = "https://gamehub.example/api/v1/launcher/profile.php";

        /// <summary>
        /// Fixed widths in WPF device-independent units for the left icon rail and the right social
        /// panel.
        /// </summary>
        private const double RailWidth = 70;
        private const double SocialWidth = 300;

        /// <summary>
        /// The constructor sets _clientDir to the client folder it finds, or to the launcher's own
        /// base folder when it finds none. _exeBase always holds that base folder, so the two are
        /// equal in the fallback case.
        /// </summary>
        private readonly string _clientDir;
        private readonly string _exeBase;

        // Tam otomatik kurulum.
        private bool _needsInstall;
        private bool _installBusy;            // kurulum ya da otomatik-onarım zinciri sürüyor
        private int _installPercent;          // kurulum ilerleme gösterimi
        private Button _authInstallBtn;
        private Border _authInstallFill;
        private TextBlock _authInstallText;
        private Border _playBtnFill;

        /// <summary>
        /// Static, so it is shared by the whole process and not tied to one window.
        /// ReleaseSingleMutex clears it to null when it releases it.
        /// </summary>
        internal static System.Threading.Mutex _singleMux;
        private bool _gameRunning;

        /// <summary>
        /// The constructor copies this into L.Lang right after LoadState. A saved language
        /// therefore replaces this default before any UI is built.
        /// </summary>
        private string _gameLang = "tr";
        private bool _pendingLangApply;

        // Tepsi simgesi.
        private System.Windows.Forms.NotifyIcon _trayIcon;
        private System.Drawing.Icon _trayAppIcon;

        // Arka plan videosu.
        private Grid _videoHost;
        private MediaElement _video;
        private Canvas _emberCanvas;
        private readonly List<EmberParticle> _embers = new List<EmberParticle>();
        private Grid _dimBackdrop;
        private int _videoVolume = 100;
        private bool _videoMuted;
        private bool _wasVideoPausedForHide;
        private Button _vidMuteIconBtn;

        // Bildirim.
        private Border _toastBorder;
        private TextBlock _toastLbl;
        private DispatcherTimer _toastTimer;

        #region Auth UI
        private Border _authPatchTopBadge, _authPatchPanel;
        private TextBlock _authPatchTopLbl, _authPatchLbl;
        private ProgressBar _authPatchBar;

        private Grid _authScreen, _hubScreen;
        private Button _authTabLoginBtn, _authTabQrBtn;
        private Border _authTabLoginLine, _authTabQrLine;
        private StackPanel _authFormPanel, _authQrPanel;
        private TextBox _idBox;
        private PasswordBox _pwBox;
        private CheckBox _keepChk;
        private TextBlock _authErrorLbl;
        private Button _signInBtn;
        private TextBlock _signInArrowTxt;
        private TextBlock _authVersionLbl;
        /// <summary>
        /// This flag and the other volatile fields are read and written from more than one thread.
        /// volatile makes each read see the latest write without a lock.
        /// </summary>
        private volatile bool _isAuthBusy;
        private Button _authLangTrBtn, _authLangEnBtn;
        private Button _hubLangTrBtn, _hubLangEnBtn;
        private TextBlock _authLangNoteLbl;
        private Slider _authVolSlider;
        private TextBlock _authVolPctLbl;
        private Button _authMuteBtn;
        private Slider _hubVolSlider;
        private TextBlock _hubVolPctLbl;

        private bool _forceLogout;

        private Grid _chatLayer;               // tam ekran üst katman
        private Canvas _chatCanvas;
        private Border _chatWin;               // taşınır/boyutlanır sohbet penceresi
        private Grid _chatBody;
        private StackPanel _chatMsgsStack;
        private ScrollViewer _chatScroll;
        private TextBox _chatInput;
        private StackPanel _chatConvStack;
        private TextBlock _chatTitleLbl;
        private Border _chatRailBadge;         // okunmamış sayaç
        private TextBlock _chatRailBadgeLbl;
        private Border _chatPillBadge;
        private TextBlock _chatPillBadgeLbl;
        private bool _chatOpen;
        private bool _chatMinimized;
        private double _chatX = -1, _chatY = -1, _chatW = 620, _chatH = 380;
        private int _chatOpacityPct = 94;
        private bool _chatDragging;
        private Point _chatDragStart;
        private double _chatDragOrigX, _chatDragOrigY;
        private readonly List<ChatLine> _chatLines = new List<ChatLine>();
        /// <summary>
        /// Keys compare without regard to letter case, so conversation names that differ only in
        /// case share one unread counter. The block list below works the same way.
        /// </summary>
        private readonly Dictionary<string, int> _chatUnread =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Açık DM sekmeleri.
        private readonly List<string> _chatDmConvs = new List<string>();
        // Kişisel engel listesi.
        private readonly HashSet<string> _chatBlocked =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _chatActiveConv = "";
        private int _chatLastId;
        private bool _chatPrimed;
        private string _chatOwner = "";
        private volatile bool _chatPollBusy;
        private DispatcherTimer _chatTimer;

        /// <summary>
        /// These four arrays share one index per center page, so index i in each belongs to the
        /// same page. Their length of six is the page limit. _activePage starts at 0, which matches
        /// the SwitchCenterPage(0) call in the constructor.
        /// </summary>
        private readonly Button[] _topTabBtns = new Button[6];
        private readonly Border[] _railIconBorders = new Border[6];
        private readonly Border[] _railActiveBars = new Border[6];
        private readonly UIElement[] _centerPages = new UIElement[6];
        private int _activePage = 0;

        // Orta ekran promosyon gösterisi.
        private Image _showcaseSlideImg, _showcaseBackImg;
        private ScaleTransform _showcaseSlideZoom;
        private TranslateTransform _showcaseSlidePan;
        private int _showcaseAnimKind;
        private DispatcherTimer _showcaseTimer;
        private readonly List<ImageSource> _showcaseSlides = new List<ImageSource>();
        private int _showcaseIdx = 0;
        private int _showcasePhase = 0;

        // Ust cubuk + profil.
        private Button _topProfileBtn;
        private TextBlock _topProfileTxt;
        private Border _profilePopover;
        private TextBlock _popUserLbl, _popCharInfoLbl;

        // Oyna/Guncelle/Indiriliyor.
        private Button _playBtn;
        private Polygon _playTri;
        private System.Windows.Shapes.Path _updateDownloadPath;
        private TextBlock _playBtnText;
        private ProgressBar _hubPlayProgBar;
        private System.Windows.Shapes.Path _statusDiamond;
        private TextBlock _statusSubLbl;

        private Button _serverChipBtn = null!;
        private Border _serverListPopup = null!;
        private StackPanel _serverListStack = null!;
        private readonly List<GameServerNode> _serverNodes = new List<GameServerNode>();
        private GameServerNode _selectedServer = null!;

        // Maintenance banner
        private Border _maintenanceBanner;
        private TextBlock _maintenanceBannerLbl;
        private bool _serverOnline = false;
        private bool _hasServerStatusProbe = false;

        // Sağ sosyal panel.
        private readonly Border[] _socialTabBorders = new Border[3];
        private readonly UIElement[] _socialViews = new UIElement[3];
        private int _activeSocialTab = 0;

        private TextBox _socialSearchBox;
        private StackPanel _socialListStack;
        private TextBox _addFriendBox;

        // Ust sag profil ozeti.
        private TextBlock _profileNameLbl;
        private TextBlock _profileCharLbl;
        private TextBlock _profileStateLbl;
        private Ellipse _profileDot;

        private ComboBox _sideAccountCombo;
        private TextBlock _sideVoiceSummaryLbl;
        private Button _sideQuickMuteBtn;
        private Button _sideQuickModeBtn;

        // Ses / Chat paneli.
        private CheckBox _voiceEnabledChk;
        private CheckBox _voiceSelfMuteChk;
        private Button _modePttBtn;
        private Button _modeAutoBtn;
        private Button _bindKeyBtn;
        private Slider _voiceVolSlider;
        private TextBlock _voiceVolLbl;
        private Button _micTestBtn;
        private CheckBox _micLoopbackChk;
        private ProgressBar _micLevelBar;
        private TextBlock _micTxStateLbl;
        private Thread _micTestThread;
        private volatile bool _micTestRunning;
        private volatile bool _micLoopback = true;
        private volatile int _micLevelPct;
        private volatile bool _micTxActive;
        private bool _isCapturingKey;
        private DispatcherTimer _uiTick;
        private DispatcherTimer _netTimer;
        private ComboBox _micDevCombo, _spkDevCombo;

        // Rapor paneli.
        private TextBox _repSuspectBox, _repDetailsBox;
        private ComboBox _repCategoryCombo;
        private CheckBox _repIncludeVoiceChk;
        private TextBlock _repStatusLbl;
        private StackPanel _repListStack;

        // Ayarlar.
        private CheckBox _setUltraHdChk;
        private CheckBox _setWideZoomChk;
        private int _settingsTab;
        private readonly Button[] _settingsTabBtns = new Button[6];
        private readonly UIElement[] _settingsPanels = new UIElement[6];
        private Border _settingsGameWarn;
        private TextBlock _settingsStatusLbl;
        private bool _settingsLoading;
        private bool _startWithWindows;

        // Sunucu chip'inde bayrak konteyneri.
        private StackPanel _serverFlagHost;
        private TextBlock _serverChipBadgeLbl;

        private Grid _rootGrid;
        private bool _windowEventsHooked;
        private TextBlock _warStatServerLbl;
        private TextBlock _warStatPingLbl;
        private TextBlock _warStatVersionLbl;
        private Ellipse _warStatServerDot;     // server online nokta
        private double _warPulsePhase;
        /// <summary>
        /// NaN is unequal to every value, itself included, so checks for an unset location must use
        /// double.IsNaN and not ==.
        /// </summary>
        private double _geoLat = double.NaN, _geoLon = double.NaN;
        private string _geoCity = "", _geoCountry = "", _geoSource = "";
        private bool _serverManual = false;
        private int _gatewayRttMs = -1;
        private volatile bool _regionBusy = false;
        private TextBlock _serverPopupGeoLbl;
        private Slider _serverPopupOpacity;
        private int _serverPopupOpacityPct = 100;
        private bool _isUpdatingUi = false;
        private volatile bool _forceDeepVerify = false;
        private bool _deepRepairPending = false;

        private uint _localVersion = 469;
        private uint _latestVersion = 469;
        private PatchCheckResult _cachedPatch = null;
        private HttpPatchResult _cachedHttpPatch = null;
        private volatile string _maintUntilStr = "";
        private volatile int _maintRemMin = -1;        // bakim penceresi kalan dakika
        private bool _hasPendingUpdate = false;
        private bool _autoUpdate = true;             // INI Launcher.AutoUpdate
        private bool _autoUpdateTriedThisSession = false;
        private uint _lastApplyOkVersion = 0;
        private volatile bool _startupPatchVerified = false;
        private volatile bool _isPatchBusy;
        private DateTime _gameStartUtc = DateTime.MinValue;

        // Arkadaşlar + profil.
        private readonly object _friendLock = new object();
        private readonly List<PresenceRow> _srvFriends = new List<PresenceRow>();
        private readonly List<string> _reqIn = new List<string>();
        private readonly List<string> _reqOut = new List<string>();
        private readonly object _avatarLock = new object();
        private readonly Dictionary<int, BitmapSource> _charFaceCache = new Dictionary<int, BitmapSource>();
        /// <summary>
        /// Keys in the roster avatar cache, the in-flight set and the URL bitmap cache compare
        /// without regard to case. Names or URLs that differ only in letter case therefore share
        /// one entry.
        /// </summary>
        private readonly Dictionary<string, RosterAvatarInfo> _rosterAvatarCache =
            new Dictionary<string, RosterAvatarInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _rosterAvatarInFlight =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BitmapSource> _urlBitmapCache =
            new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        private BitmapSource _facesSheet;
        private bool _facesLoaded;
        private OwnProfileData _myProfile;
        private int _preferredCharRefObjId;
        private volatile bool _profileFetchBusy;
        private Border _profileAvatarCircle;
        private Border _popAvatarBorder;
        private Border _profPreviewAvatar;
        private TextBlock _profUserLbl;
        private TextBlock _profMetaLbl;
        private TextBlock _profSilkLbl;
        private TextBlock _profEmailLbl;
        private WrapPanel _profCharsWrap;
        private PasswordBox _profOldPw;
        private PasswordBox _profNewPw;
        private PasswordBox _profNewPw2;
        private TextBlock _profPwStatusLbl;
        #endregion HUD state

        #region Save/load
        /// <summary>
        /// The constructor sets these readonly paths once, all under _settingDir inside the client
        /// folder.
        /// </summary>
        private readonly string _settingDir;
        private readonly string _sessionPath;
        private readonly string _accountsPath;
        private readonly string _friendsPath;
        private readonly string _iniPath;
        /// <summary>
        /// The constructor clears both to empty strings when it is asked for a forced logout.
        /// </summary>
        private string _activeId = "";
        private string _activePw = "";
        private string _sqlCharName = "-";
        private int _sqlLevel = 0;
        private int _sqlSilk = 0;
        private int _sqlOnline = 0;
        private readonly List<SavedAccount> _accounts = new List<SavedAccount>();
        private readonly List<string> _friends = new List<string>();
        private readonly List<PresenceRow> _livePresence = new List<PresenceRow>();
        private bool _keepSession, _persistOnExit = true, _autoLoginInGame = true, _ultraHd = true, _wideZoom = true;
        /// <summary>
        /// Set by a good sign-in in this run: the hub is shown whether or not the session is kept,
        /// which only decides what is saved for the next start.
        /// </summary>
        private bool _signedInThisRun;
        private bool _voiceEnabled = true, _voiceSelfMute, _voicePtt = true;
        private int _voicePttVk = 0x56; private int _voiceMasterVol = 100;
        private int _voiceInDev = -1, _voiceOutDev = -1;

        /// <summary>
        /// Returns true at the first entry in CoreRuntimeFiles that is not present under
        /// _clientDir, and false when all are present or the list is empty. It checks only that
        /// each file exists, not its content or size. With no client folder it reports nothing
        /// missing.
        /// </summary>
        private bool HasMissingCoreRuntimeFiles()
        {
            if (string.IsNullOrEmpty(_clientDir))
                return false;

            foreach (var file in CoreRuntimeFiles)
            {
                if (!File.Exists(Path.Combine(_clientDir, file)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Interlocked.Exchange takes the mutex and leaves null in one atomic step, so only one
        /// caller gets it and any later or parallel call returns early. ReleaseMutex throws if the
        /// calling thread does not own the mutex. Each step has its own try, so Dispose still runs
        /// when the release fails.
        /// </summary>
        internal static void ReleaseSingleMutex()
        {
            Mutex mux = Interlocked.Exchange(ref _singleMux, null);
            if (mux == null)
                return;
            try
            {
                mux.ReleaseMutex();
            }
            catch
            {
            }
            try
            {
                mux.Dispose();
            }
            catch
            {
            }
        }

        public MainWindow(bool forceLogout)
        {
            _forceLogout = forceLogout;
            try
            {
                // The style is keyed by the ToolTip type, so it becomes the implicit style for
                // every tooltip in the application. Resources.Add throws on a duplicate key, so
                // the Contains check stops a second window from adding it again. The surrounding
                // try keeps a styling failure from stopping window creation.
                if (Application.Current != null && !Application.Current.Resources.Contains(typeof(ToolTip)))
                {
                    var defaultToolTip = new Style(typeof(ToolTip));
                    defaultToolTip.Setters.Add(new Setter(Control.BackgroundProperty, BrushHex("#11141E")));
                    defaultToolTip.Setters.Add(new Setter(Control.ForegroundProperty, BrushHex("#F3F4F6")));
                    defaultToolTip.Setters.Add(new Setter(Control.BorderBrushProperty, BrushHex("#9A7538")));
                    defaultToolTip.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
                    defaultToolTip.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 5, 9, 5)));
                    defaultToolTip.Setters.Add(new Setter(Control.FontSizeProperty, 11.5));
                    // The template's Border takes background, border brush, thickness and padding
                    // through TemplateBinding, so a single tooltip can still override the setters
                    // above. Only the corner radius of 7 is fixed. The ContentPresenter shows the
                    // tooltip's content.
                    var tplToolTip = new ControlTemplate(typeof(ToolTip));
                    var borderFactory = new FrameworkElementFactory(typeof(Border));
                    borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                    borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                    borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
                    borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
                    borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
                    var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                    borderFactory.AppendChild(presenter);
                    tplToolTip.VisualTree = borderFactory;
                    defaultToolTip.Setters.Add(new Setter(Control.TemplateProperty, tplToolTip));
                    Application.Current.Resources.Add(typeof(ToolTip), defaultToolTip);
                }
            }
            catch
            {
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _exeBase = baseDir;
            // When no existing client folder is found, _clientDir falls back to the launcher
            // folder, and NeedsInstall then judges that folder.
            string resolved = UxFirstRunInstaller.FindExistingClientDir(baseDir);
            _clientDir = !string.IsNullOrEmpty(resolved) ? resolved : baseDir;
            _needsInstall = UxFirstRunInstaller.NeedsInstall(_clientDir);
            // The folder is recorded in the registry only when no install is needed, so an
            // incomplete folder is not stored. CreateSubKey opens the key or creates it, and any
            // failure is ignored.
            if (!_needsInstall)
            {
                try
                {
                    using (var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\UxRoad"))
                    {
                        if (rk != null)
                            rk.SetValue("LastClientDir", _clientDir, Microsoft.Win32.RegistryValueKind.String);
                    }
                }
                catch
                {
                }
            }
            // Yazilabilir veri _clientDir altinda kalir.
            _settingDir = Path.Combine(_clientDir, "setting");
            _sessionPath = Path.Combine(_settingDir, "PeldaVanSession.dat");
            _accountsPath = Path.Combine(_settingDir, "PeldaVanAccounts.dat");
            _friendsPath = Path.Combine(_settingDir, "PeldaVanFriends.txt");
            _iniPath = Path.Combine(_settingDir, "PeldaVanHud.ini");
            // Does nothing when the folder already exists. It runs before LoadState and the INI
            // writes below, so they find the folder in place. It is not wrapped in a try, so a
            // failure here ends the constructor.
            Directory.CreateDirectory(_settingDir);
            LoadState();
            L.Lang = _gameLang;
            LoadExtraState();
            InitServerNodes();
            // Runs after LoadState and LoadExtraState, so it overrides a restored session. It then
            // passes the cleared state to SaveActiveSession.
            if (_forceLogout) { _keepSession = false; _activeId = ""; _activePw = ""; SaveActiveSession(false, false); }
            // Both keys are reset to "0" on every start, whatever an earlier run left in them.
            WritePrivateProfileStringA("Launcher", "DirectAutoLaunch", "0", _iniPath);
            WritePrivateProfileStringA("AutoLogin", "HasError", "0", _iniPath);
            // A missing key gives the default 1, so auto update stays on unless the INI holds 0.
            // Any non-zero value, for example 2, also counts as on.
            _autoUpdate = GetPrivateProfileIntA("Launcher", "AutoUpdate", 1, _iniPath) != 0;
            InitTrayIcon();
            HookWindowEventsOnce();
            // BuildWindow runs after the tray icon and window hooks are set up. The refresh and
            // page switch calls follow it, with page 0 and social tab 0 matching the starting
            // _activePage and _activeSocialTab.
            BuildWindow();
            StartVideoPlayback();
            UpdatePhaseVisibility();
            RefreshVoiceControls();
            RefreshAudioControls();
            RefreshLanguageButtons();
            SwitchCenterPage(0);
            SwitchSocialTab(0);
            ApplyPendingLanguageFromIniIfIdle();
            // The profile is fetched at startup only for a kept session with a saved id. After a
            // forced logout both are cleared, so no fetch happens.
            if (_keepSession && !string.IsNullOrEmpty(_activeId)) RefreshSqlProfileAsync(_activeId);
            // Called once directly, so the first network and presence poll does not wait the three
            // seconds until the timer's first tick.
            PollNetworkAndPresence();
            RefreshReportListAsync();
            StartPatchCheckAsync(false); // startup auto update check
            StartRegionDetectionAsync();
            StartChatPolling();
            // DispatcherTimer ticks on the UI thread, so the tick handlers may touch controls
            // directly. A tick that runs long delays the ones after it instead of overlapping
            // them.
            _netTimer = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromSeconds(3) };
            _netTimer.Tick += (s, e) => PollNetworkAndPresence();
            _netTimer.Start();
            // An interval of 33 ms gives about 30 ticks per second for the fast UI updates.
            _uiTick = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(33) };
            _uiTick.Tick += OnUiFastTick;
            _uiTick.Start();
            // On close, mic testing and chat polling stop, and the tray icon is hidden before it
            // is disposed so it does not linger in the notification area. Both icon fields are set
            // to null, so a second pass skips them.
            Closed += (s, e) => { StopMicTest(); StopChatPolling();
                if (_trayIcon != null) { _trayIcon.Visible = false; _trayIcon.Dispose(); _trayIcon = null; }
                if (_trayAppIcon != null) { _trayAppIcon.Dispose(); _trayAppIcon = null; }
            };
        }

        #endregion

        /// <summary>
        /// ColorConverter.ConvertFromString accepts forms such as "#11141E" and throws on text it
        /// cannot parse, so a bad string fails at the call.
        /// </summary>
        private static Color Hex(string h) { return (Color)ColorConverter.ConvertFromString(h); }
        /// <summary>
        /// Freezing makes the brush read-only, so it can be shared across threads and placed in
        /// application-wide resources such as the tooltip style.
        /// </summary>
        private static SolidColorBrush BrushHex(string h) { var brush = new SolidColorBrush(Hex(h)); brush.Freeze(); return brush; }
        /// <summary>
        /// OnSourceInitialized is the first point at which the window's HWND exists. From then on,
        /// AddHook sends every Win32 message for this window to WndProc. If no HwndSource is found,
        /// no hook is added.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            hwndSource?.AddHook(WndProc);
        }
        /// <summary>
        /// The tray icon is made visible as the window leaves the taskbar, so the user still has a
        /// way back. The balloon asks for a 2000 ms timeout, and any exception is swallowed so
        /// hiding never throws to the caller.
        /// </summary>
        private void HideToTray() {
            try {
                PauseVideoForHide();
                this.ShowInTaskbar = false;
                this.Hide();
                if (_trayIcon != null) {
                    _trayIcon.Visible = true;
                    _trayIcon.ShowBalloonTip(2000, "ZENVEVEX", L.T("Oyun başlatılıyor. Panele dönmek için tepsi simgesine çift tıklayın.", "Game is starting. Double-click the tray icon to return to the panel."), System.Windows.Forms.ToolTipIcon.Info);
                }
            } catch { }
        }
        /// <summary>
        /// BeginInvoke queues the work on the window's dispatcher and returns at once, so this can
        /// be called from any thread, tray icon events included. The steps undo HideToTray in
        /// reverse: they restore the taskbar entry, show the window, set the Normal state in case
        /// it was minimized, then activate and focus it.
        /// </summary>
        private void RestoreFromTray() {
            this.Dispatcher.BeginInvoke(new Action(() => {
                this.ShowInTaskbar = true;
                this.Show();
                this.WindowState = WindowState.Normal;
                this.Activate();
                this.Focus();
                ResumeVideoAfterShow();
            }));
        }
        private void PauseVideoForHide() { }
        private void ResumeVideoAfterShow() { }
    }
}
