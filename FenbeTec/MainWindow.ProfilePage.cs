/*
 * Builds the account profile page as a scrollable layout of two cards and wires its controls to
 * the avatar upload, avatar reset and password-change methods. The avatar border, labels,
 * character panel and password boxes are kept in _prof fields so they outlive the build method.
 * Timer ticks go to PollNetworkAndPresence. Closing the window stops the mic test and chat polling
 * and releases both tray objects. A window-message hook hands the auto-login error check to the
 * dispatcher, and static tables of core client file names, protected settings file names and
 * parallel mastery id and name arrays are fixed when the type initializes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Net.Sockets;
using WinForms = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfCursors = System.Windows.Input.Cursors;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfListView = System.Windows.Controls.ListView;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfSlider = System.Windows.Controls.Slider;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Assembles the page from the top down: a pair of title lines, then a three-column grid
        /// with the avatar card in column 0 and the password card in column 2, all inside a
        /// ScrollViewer. Each call creates new controls and reassigns every _prof field, so after a
        /// second call the fields point only at the newest page.
        /// </summary>
        private UIElement BuildProfilePage()
        {
            // The 6-pixel right padding leaves a gap between the content and the vertical scroll
            // bar, which Auto shows only when the stack is taller than the viewport.
            ScrollViewer root = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 6, 0)
            };
            StackPanel stack = new StackPanel();

            stack.Children.Add(new TextBlock
            {
                Text = L.T("SAVAŞÇI KİMLİĞİ & HESAP GÜVENLİĞİ", "WARRIOR IDENTITY & ACCOUNT SECURITY"),
                Foreground = BrushHex("#E2B76B"),
                FontSize = 11.5,
                FontWeight = FontWeights.Bold
            });
            stack.Children.Add(new TextBlock
            {
                Text = L.T("Profilim, Avatar & Şifre Yönetimi", "My Profile, Avatar & Password"),
                Foreground = Brushes.White,
                FontSize = 23,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 2, 0, 14)
            });

            // Column 1 is a fixed 16-pixel gutter, and the other two columns split the remaining
            // width 1.18 to 0.82. That gives the left card 59 percent and the right card 41
            // percent: a 1016-pixel-wide grid leaves 1000 pixels, split into 590 and 410.
            Grid profileLayout = new Grid();
            profileLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.18, GridUnitType.Star) });
            profileLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            profileLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.82, GridUnitType.Star) });

            // --- SOL KART: Avatar & Karakterler ---
            Border avatarCard = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(228, 13, 12, 16)),
                BorderBrush = MakeRotatingWarBorderBrush(9.0, false, 200),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(0)
            };
            // The watermark layer is added first, so it draws beneath the stack, and ClipToBounds
            // keeps it within the card's area.
            Grid avatarInner = new Grid { ClipToBounds = true };
            avatarInner.Children.Add(BuildInfinityWatermarkLayer(460, 420, 6, 0.065));
            StackPanel avatarStack = new StackPanel { Margin = new Thickness(18) };

            StackPanel profileHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            // A width and height of 92 with a corner radius of 46, exactly half, round the border
            // into a circle. Nothing in this method gives it a Child.
            _profPreviewAvatar = new Border
            {
                Width = 92, Height = 92, CornerRadius = new CornerRadius(46),
                Background = BrushHex("#151318"),
                BorderBrush = MakeRotatingWarBorderBrush(6.0, false, 240),
                BorderThickness = new Thickness(2.2),
                Margin = new Thickness(0, 0, 16, 0)
            };
            profileHeader.Children.Add(_profPreviewAvatar);

            StackPanel infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _profUserLbl = new TextBlock { Text = L.T("Oyuncu", "Player"), Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeights.Black };
            // MaxWidth 280 together with wrapping stops a long meta line from widening the header;
            // the text breaks onto further lines instead.
            _profMetaLbl = new TextBlock { Text = L.T("Profil yükleniyor...", "Loading profile..."), Foreground = BrushHex("#E2B76B"), FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 4), TextWrapping = TextWrapping.Wrap, MaxWidth = 280 };
            // The silk and email labels start with a dash placeholder until other code replaces
            // their text.
            _profSilkLbl = new TextBlock { Text = "Silk: —", Foreground = BrushHex("#4ADE80"), FontSize = 12, FontWeight = FontWeights.Bold };
            _profEmailLbl = new TextBlock { Text = "—", Foreground = BrushHex("#9CA3AF"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0) };
            infoStack.Children.Add(_profUserLbl);
            infoStack.Children.Add(_profMetaLbl);
            infoStack.Children.Add(_profSilkLbl);
            infoStack.Children.Add(_profEmailLbl);
            profileHeader.Children.Add(infoStack);
            avatarStack.Children.Add(profileHeader);

            // The WrapPanel moves the reset button below the upload button when the card is too
            // narrow for both. The 6-pixel bottom margins then space the two rows apart.
            WrapPanel actionsWrap = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            WpfButton uploadAvatarBtn = new WpfButton
            {
                Height = 36, Padding = new Thickness(0), Margin = new Thickness(0, 0, 8, 6),
                Background = new LinearGradientBrush(Hex("#9E141B"), Hex("#6A0D13"), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)),
                Foreground = Brushes.White, BorderBrush = BrushHex("#E2B76B"), BorderThickness = new Thickness(1.4),
                FontSize = 12, FontWeight = FontWeights.Bold, Cursor = Cursors.Hand
            };
            // The animated lines are added before the caption, so the TextBlock draws over them,
            // and ClipToBounds stops the lines from reaching past the button.
            Grid uploadBtnInner = new Grid { ClipToBounds = true };
            uploadBtnInner.Children.Add(BuildAnimatedButtonLines(9.0, true, false));
            uploadBtnInner.Children.Add(new TextBlock { Text = L.T("📷 Özel Avatar Yükle", "📷 Upload Custom Avatar"), Margin = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
            uploadAvatarBtn.Content = uploadBtnInner;
            uploadAvatarBtn.Template = MakeRoundedTemplate(9.0, true);
            uploadAvatarBtn.Click += (s, e) => PickAndUploadCustomAvatar();
            actionsWrap.Children.Add(uploadAvatarBtn);

            // The reset button calls ResetCustomAvatar with null; what null selects is decided
            // inside that method.
            WpfButton resetAvatarBtn = MakeWarPillButton(L.T("⚔ Karakter Modelini Kullan", "⚔ Use Character Model"), () => ResetCustomAvatar(null));
            // This replaces whatever margin MakeWarPillButton set and drops the right gap, since
            // this is the last button in the row.
            resetAvatarBtn.Margin = new Thickness(0, 0, 0, 6);
            actionsWrap.Children.Add(resetAvatarBtn);
            avatarStack.Children.Add(actionsWrap);

            avatarStack.Children.Add(new TextBlock
            {
                Text = L.T("KARAKTER MODELLERİM (SEÇMEK İÇİN TIKLA)", "MY CHARACTER MODELS (CLICK TO USE)"),
                Foreground = BrushHex("#E2B76B"),
                FontSize = 11,
                FontWeight = FontWeights.ExtraBold,
                Margin = new Thickness(0, 2, 0, 8)
            });
            // _profCharsWrap starts empty, and this method adds no character tiles to it.
            _profCharsWrap = new WrapPanel { Orientation = Orientation.Horizontal };
            avatarStack.Children.Add(_profCharsWrap);

            avatarInner.Children.Add(avatarStack);
            avatarCard.Child = avatarInner;
            Grid.SetColumn(avatarCard, 0);
            profileLayout.Children.Add(avatarCard);

            // --- SAG KART: Sifre Degistir ---
            Border pwCard = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(228, 13, 12, 16)),
                BorderBrush = MakeRotatingWarBorderBrush(11.0, true, 195),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(0)
            };
            Grid pwInner = new Grid { ClipToBounds = true };
            pwInner.Children.Add(BuildInfinityWatermarkLayer(340, 420, 5, 0.060));
            StackPanel pwStack = new StackPanel { Margin = new Thickness(18) };

            pwStack.Children.Add(new TextBlock
            {
                Text = L.T("🔐 ŞİFRE DEĞİŞTİR", "🔐 CHANGE PASSWORD"),
                Foreground = BrushHex("#E2B76B"),
                FontSize = 12.5,
                FontWeight = FontWeights.ExtraBold,
                Margin = new Thickness(0, 0, 0, 12)
            });

            pwStack.Children.Add(MakeFieldLabel(L.T("MEVCUT ŞİFRE", "CURRENT PASSWORD")));
            _profOldPw = MakeGlassPasswordBox();
            pwStack.Children.Add(_profOldPw);

            pwStack.Children.Add(MakeFieldLabel(L.T("YENİ ŞİFRE", "NEW PASSWORD")));
            _profNewPw = MakeGlassPasswordBox();
            pwStack.Children.Add(_profNewPw);

            pwStack.Children.Add(MakeFieldLabel(L.T("YENİ ŞİFRE (TEKRAR)", "CONFIRM NEW PASSWORD")));
            _profNewPw2 = MakeGlassPasswordBox();
            // Pressing Enter in the confirm box starts ChangeAccountPasswordAsync, the same call
            // the button below makes, so submitting by keyboard and by click behave alike. Only
            // this third box reacts; Enter in the first two boxes does nothing here.
            _profNewPw2.KeyDown += (s, e) => { if (e.Key == Key.Return) ChangeAccountPasswordAsync(); };
            pwStack.Children.Add(_profNewPw2);

            // The status label starts Collapsed, so it takes no space until it is made visible. It
            // sets no Foreground, so its color is inherited until one is assigned.
            _profPwStatusLbl = new TextBlock
            {
                FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 10), Visibility = Visibility.Collapsed
            };
            pwStack.Children.Add(_profPwStatusLbl);

            WpfButton changeBtn = new WpfButton
            {
                Height = 40, Padding = new Thickness(0),
                Background = new LinearGradientBrush(Hex("#9E141B"), Hex("#6A0D13"), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)),
                Foreground = Brushes.White,
                BorderBrush = MakeRotatingWarBorderBrush(6.5, false, 230), BorderThickness = new Thickness(1.5),
                FontSize = 12.5, FontWeight = FontWeights.Bold, Cursor = Cursors.Hand
            };
            Grid changeBtnInner = new Grid { ClipToBounds = true };
            changeBtnInner.Children.Add(BuildAnimatedButtonLines(10.0, true, false));
            changeBtnInner.Children.Add(new TextBlock { Text = L.T("🔐 ŞİFREYİ GÜNCELLE", "🔐 UPDATE PASSWORD"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
            changeBtn.Content = changeBtnInner;
            changeBtn.Template = MakeRoundedTemplate(10.0, true);
            changeBtn.Click += (s, e) => ChangeAccountPasswordAsync();
            pwStack.Children.Add(changeBtn);

            pwInner.Children.Add(pwStack);
            pwCard.Child = pwInner;
            Grid.SetColumn(pwCard, 2);
            profileLayout.Children.Add(pwCard);

            stack.Children.Add(profileLayout);
            root.Content = stack;
            // Runs last, after every _prof field on the page has been assigned, so it works with
            // this page's controls rather than those of an earlier build.
            RefreshOwnAvatarUi();
            return root;
        }

        // ---- Zamanlayici, Kapanis & Pencere Mesajlari ----

        private void OnPresenceTimerTick(object s, EventArgs e)
        {
            // Each tick runs one polling pass and does nothing else.
            PollNetworkAndPresence();
        }

        private void OnRootClosed(object s, EventArgs e)
        {
            // The mic test and chat polling are stopped first, so neither keeps running once the
            // window has closed.
            StopMicTest();
            StopChatPolling();
            // The tray icon is hidden before it is disposed. Setting the field to null makes a
            // repeated close skip this block.
            if (_trayIcon != null) { _trayIcon.Visible = false; _trayIcon.Dispose(); _trayIcon = null; }
            // The application icon is released separately, after the tray icon has been disposed,
            // and set to null so it is disposed only once.
            if (_trayAppIcon != null) { _trayAppIcon.Dispose(); _trayAppIcon = null; }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only WM_APP_WAKE_ERR is claimed. Every other message returns zero with handled left
            // false, so normal window processing continues.
            if (msg == WM_APP_WAKE_ERR)
            {
                handled = true;
                // BeginInvoke queues the check rather than running it inside the hook. The hook
                // returns at once, and the error display runs later on the dispatcher thread.
                Dispatcher.BeginInvoke(new Action(CheckAndShowAutoLoginErrorFromIni));
            }
            return IntPtr.Zero;
        }

        /// <summary>Bu PC'de GatewayServer calisiyor mu.</summary>
        private static readonly bool HostingMachine =
            Process.GetProcessesByName("GatewayServer").Length > 0;

        /// <summary>
        /// Resolved once during type initialization, like HostingMachine above, so later changes to
        /// whatever ResolveServerEndpoint reads are not picked up.
        /// </summary>
        private static readonly string ServerEndpoint = ResolveServerEndpoint();

        /// <summary>Zorunlu temel client dosyalari.</summary>
        private static readonly string[] CoreRuntimeFiles = new string[]
        {
            "zenvevex_client.exe",
            "DevKit_DLL.dll", "MacroBot.dll", "GFXFileManager.dll", "GFXFileManagerCore.dll",
            "UxBootstrap.dll", "XPva03.dll", "UxStage.dll", "UxStageCore.dll",
        };

        /// <summary>Korunan kullanici ayar dosyalari.</summary>
        private static readonly string[] BackupFiles = new string[]
        {
            "PeldaVanHud.ini",
            "SROptionSet.dat",
            "SRExtQSOption.dat",
            "wndpos.dat",
            "ZenvevexRadio.ini",
            "PeldaVanFriends.txt",
            "PeldaVanChatBlock.txt",
        };
        // ---- chmastery tablosu ----
        private static readonly int[] ChMasteryIds = new int[] { 257, 258, 259, 273, 274, 275, 276 };
        /// <summary>
        /// Parallel to ChMasteryIds: the name at index i belongs to the id at index i, so 273, at
        /// index 3, maps to "Cold (Buz)". Both arrays hold seven entries and must keep the same
        /// order.
        /// </summary>
        private static readonly string[] ChMasteryNames = new string[]
        { "Bicheon (Kılıç/Kalkan)", "Heuksal (Glaive/Mızrak)", "Pacheon (Yay)",
          "Cold (Buz)", "Lightning (Şimşek)", "Fire (Ateş)", "Force (Güç/İyileştirme)" };
        /// <summary>
        /// English names in the same seven-slot order, so index 3 again gives "Cold" for id 273.
        /// </summary>
        private static readonly string[] ChMasteryNamesEn = new string[]
        { "Bicheon (Sword/Blade)", "Heuksal (Glaive/Spear)", "Pacheon (Bow)",
          "Cold", "Lightning", "Fire", "Force (Healing)" };
        // ---- euromastery tablosu ----
        private static readonly int[] EuMasteryIds = new int[] { 513, 514, 515, 516, 517, 518 };
        /// <summary>
        /// Six names that match the six EuMasteryIds by index, from 513 as "Warrior" through 518 as
        /// "Cleric". This group has only this one name table.
        /// </summary>
        private static readonly string[] EuMasteryNames = new string[]
        { "Warrior", "Wizard", "Rogue", "Warlock", "Bard", "Cleric" };

        private static readonly string[] ChatChannelKeys = new string[] { };

        /// <summary>
        /// The string fields start as empty strings rather than null, so they can be read before
        /// they are filled. The three uint fields start at zero.
        /// </summary>
        private sealed class DumpInfo
        {
            public uint ExceptionCode, Address, Offset;
            public string Module = "", Assert = "", LogTail = "";
        }

        /// <summary>
        /// All reference fields default to null and FetchedUtc defaults to DateTime.MinValue until
        /// they are set.
        /// </summary>
        private sealed class RosterAvatarInfo
        {
            public int Jid;
            public string CharName;
            public int RefObjId;
            public int Level;
            public string Guild;
            public string AvatarUrl;
            public BitmapSource CustomBitmap;
            public DateTime FetchedUtc;
        }

        /// <summary>
        /// Gold is a long while Level and RefObjId are int, so gold totals above 2,147,483,647
        /// still fit.
        /// </summary>
        private sealed class ProfileCharInfo
        {
            public string CharName;
            public int RefObjId;
            public int Level;
            public string Guild;
            public long Gold;
        }

        /// <summary>
        /// Holds the account-level values together with the account's list of characters.
        /// </summary>
        private sealed class OwnProfileData
        {
            public int Jid;
            public string Username;
            public string Email;
            public int Silk;
            public string AvatarUrl;
            public BitmapSource CustomBitmap;
            /// <summary>
            /// Chars is readonly and created with the object, so it is never null. Callers can add
            /// to or clear the list but cannot replace it.
            /// </summary>
            public readonly List<ProfileCharInfo> Chars = new List<ProfileCharInfo>();
        }
    }
}
