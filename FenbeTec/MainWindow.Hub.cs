/*
 * Puts the hub screen together from the page builders: the left rail, the top bar with the page
 * tabs, chat pill, language flags and profile button, the six center pages in the index order
 * SwitchCenterPage reads (0 overview, 1 patch notes, 2 voice, 3 report, 4 settings, 5 profile),
 * and the right social panel with the profile summary and its three views. BuildServerPopup makes
 * the server list overlay that the overview page places over its server chip.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FenbeTec
{
    public sealed partial class MainWindow
    {
        private void BuildHubScreen()
        {
            // The hub is created collapsed, so it takes no space and gets no input until other
            // code makes it visible.
            _hubScreen = new Grid { Visibility = Visibility.Collapsed };
            // The rail and the social panel keep the fixed widths RailWidth and SocialWidth, and
            // the star column gives the center whatever width is left.
            _hubScreen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RailWidth) });
            _hubScreen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _hubScreen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SocialWidth) });

            // Left rail: logo, one icon per center page, then the chat icon with its unread badge.
            var rail = new StackPanel { Background = new SolidColorBrush(Color.FromArgb(235, 11, 12, 17)), Margin = new Thickness(0) };
            // When the embedded logo cannot be loaded, only the image is left out and the rail
            // starts directly with the page icons.
            ImageSource logo = LoadEmbeddedImage("ur_logo.png");
            if (logo != null) rail.Children.Add(new Image { Source = logo, Width = 40, Height = 40, Margin = new Thickness(0, 14, 0, 14) });
            // The glyphs, tips and page indices line up by position, so entry i of both arrays
            // belongs to the page that SwitchCenterPage shows for index i.
            string[] glyphs = { "⌂", "📜", "🎙", "🛡", "⚙", "👤" };
            string[] tips = { L.T("Genel Bakış", "Overview"), L.T("Yama Notları", "Patch Notes"), L.T("Sesli Sohbet", "Voice"), L.T("Rapor", "Report"), L.T("Ayarlar", "Settings"), L.T("Profil", "Profile") };
            // Each MakeRailIcon call stores its indicator bar and icon border under index i, so
            // this loop fills slots 0 to 5 of those arrays.
            for (int i = 0; i < 6; i++) rail.Children.Add(MakeRailIcon(glyphs[i], tips[i], i));
            // The Transparent background makes the whole 46 px cell respond to clicks, not only
            // the glyph.
            var chatIcon = new Grid { Height = 46, Margin = new Thickness(0, 12, 0, 0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = L.T("Sohbet", "Chat") };
            chatIcon.Children.Add(new TextBlock { Text = "💬", FontSize = 17, Foreground = BrushHex("#9CA3AF"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            _chatRailBadgeLbl = new TextBlock();
            // The rail badge and the top pill badge each keep their own label and border in
            // fields, so both can be updated separately.
            _chatRailBadge = MakeChatBadge(_chatRailBadgeLbl);
            // This replaces the left margin from MakeChatBadge and moves the badge near the top
            // right corner of the icon.
            _chatRailBadge.Margin = new Thickness(0, 2, 10, 0);
            chatIcon.Children.Add(_chatRailBadge);
            // The rail icon and the chat pill below open chat the same way, by passing null.
            chatIcon.MouseLeftButtonUp += (s, e) => OpenChatWindow(null);
            rail.Children.Add(chatIcon);
            Grid.SetColumn(rail, 0);
            _hubScreen.Children.Add(rail);

            // Center: top bar above the page host.
            var center = new Grid { Margin = new Thickness(24, 12, 24, 18) };
            center.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            center.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // The 150 px right margin matches the profile popover's right margin set further down,
            // which keeps the popover lined up with the button row.
            var topBar = new DockPanel { Margin = new Thickness(0, 0, 150, 12) };
            var tabs = new StackPanel { Orientation = Orientation.Horizontal };
            for (int i = 0; i < 6; i++)
            {
                // The copy gives each lambda its own value. A lambda that captured the loop
                // variable i directly would see 6 after the loop, and every tab would switch to
                // page 6.
                int idx = i;
                _topTabBtns[i] = MakePillTab(tips[i], () => SwitchCenterPage(idx));
                _topTabBtns[i].Padding = new Thickness(12, 0, 12, 0);
                tabs.Children.Add(_topTabBtns[i]);
            }
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            // The empty label is replaced a few lines later by a panel that holds the chat text
            // and the badge.
            var chatPill = MakeSecondaryButton("");
            _chatPillBadgeLbl = new TextBlock();
            _chatPillBadge = MakeChatBadge(_chatPillBadgeLbl);
            chatPill.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = L.T("💬 Sohbet", "💬 Chat") }, _chatPillBadge } };
            chatPill.Margin = new Thickness(0, 0, 8, 0);
            chatPill.Click += (s, e) => OpenChatWindow(null);
            right.Children.Add(chatPill);
            _hubLangTrBtn = MakeFlagButton(true, () => OnLanguageSelected(true));
            _hubLangEnBtn = MakeFlagButton(false, () => OnLanguageSelected(false));
            _hubLangEnBtn.Margin = new Thickness(6, 0, 8, 0);
            right.Children.Add(_hubLangTrBtn);
            right.Children.Add(_hubLangEnBtn);
            _topProfileTxt = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            _topProfileBtn = MakeSecondaryButton("");
            _topProfileBtn.Content = _topProfileTxt;
            // The popover is built later in this method, so it already exists before any click.
            // Visible turns into Collapsed, and any other state turns into Visible.
            _topProfileBtn.Click += (s, e) => _profilePopover.Visibility =
                _profilePopover.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            right.Children.Add(_topProfileBtn);
            // The right group is docked and added before the tabs. The tabs are the last child, so
            // the DockPanel's default last-child fill gives them the remaining width.
            DockPanel.SetDock(right, Dock.Right);
            topBar.Children.Add(right);
            topBar.Children.Add(tabs);
            center.Children.Add(topBar);

            // All six pages share this grid's single cell and overlap, so only their Visibility
            // decides which one is seen.
            var pages = new Grid();
            Grid.SetRow(pages, 1);
            _centerPages[0] = BuildOverviewPage();
            _centerPages[1] = BuildPatchNotesPage();
            _centerPages[2] = BuildVoiceHubPage();
            _centerPages[3] = BuildReportPage();
            _centerPages[4] = BuildSettingsPage();
            _centerPages[5] = BuildProfilePage();
            // The pages are added in index order, so a higher index draws above a lower one if
            // more than one page is visible.
            foreach (UIElement page in _centerPages) pages.Children.Add(page);
            center.Children.Add(pages);

            // The popover opens under the profile button and draws over the pages.
            BuildProfilePopover();
            // This margin replaces the one set in BuildProfilePopover. The 40 px top offset moves
            // the popover below the top bar.
            _profilePopover.Margin = new Thickness(0, 40, 150, 0);
            Grid.SetRowSpan(_profilePopover, 2);
            // The popover is added after the pages, which puts it above them in drawing order, and
            // its row span lets it reach across both rows.
            center.Children.Add(_profilePopover);
            Grid.SetColumn(center, 1);
            _hubScreen.Children.Add(center);

            // Right social panel: profile summary, three tabs, and the view of the active tab.
            var social = new DockPanel { Background = new SolidColorBrush(Color.FromArgb(235, 12, 13, 19)), LastChildFill = true };
            var head = new Grid { Margin = new Thickness(14, 54, 14, 10) };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The avatar circle has no content yet and is stored so that other code can fill it
            // in.
            _profileAvatarCircle = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Margin = new Thickness(0, 0, 10, 0),
                Background = BrushHex("#151318"), BorderBrush = BrushHex("#C8923E"), BorderThickness = new Thickness(1.2)
            };
            head.Children.Add(_profileAvatarCircle);
            var who = new StackPanel();
            Grid.SetColumn(who, 1);
            _profileNameLbl = new TextBlock { Foreground = Brushes.White, FontSize = 13.5, FontWeight = FontWeights.Bold };
            _profileCharLbl = new TextBlock { Foreground = BrushHex("#A1A1AA"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
            _profileDot = new Ellipse { Width = 8, Height = 8, Fill = BrushHex("#22C55E"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            // The state text starts fixed, while the name and character labels stay empty until
            // other code sets them.
            _profileStateLbl = new TextBlock { Text = L.T("Launcher'da • Çevrimiçi", "In launcher • Online"), Foreground = BrushHex("#4ADE80"), FontSize = 11 };
            who.Children.Add(_profileNameLbl);
            who.Children.Add(_profileCharLbl);
            who.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _profileDot, _profileStateLbl } });
            head.Children.Add(who);
            DockPanel.SetDock(head, Dock.Top);
            social.Children.Add(head);

            // Three uniform columns give each social tab the same width.
            var socialTabs = new UniformGrid { Columns = 3, Margin = new Thickness(12, 0, 12, 10) };
            string[] socialNames = { L.T("Arkadaşlar", "Friends"), L.T("Hesap", "Account"), L.T("Ses", "Voice") };
            for (int i = 0; i < 3; i++)
            {
                int idx = i;
                _socialTabBorders[i] = new Border
                {
                    Height = 30, Margin = new Thickness(2, 0, 2, 0), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = new TextBlock { Text = socialNames[i], Foreground = BrushHex("#E4E4E7"), FontSize = 11.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                // The index matches both socialNames and _socialViews, so 0 is friends, 1 is
                // account and 2 is voice.
                _socialTabBorders[i].MouseLeftButtonUp += (s, e) => SwitchSocialTab(idx);
                socialTabs.Children.Add(_socialTabBorders[i]);
            }
            DockPanel.SetDock(socialTabs, Dock.Top);
            social.Children.Add(socialTabs);

            var friends = new DockPanel();
            _socialSearchBox = MakeGlassInput();
            _socialSearchBox.ToolTip = L.T("Ara", "Search");
            _socialSearchBox.Margin = new Thickness(0, 0, 0, 8);
            // Every text change in the search box runs RenderSocialList again.
            _socialSearchBox.TextChanged += (s, e) => RenderSocialList();
            DockPanel.SetDock(_socialSearchBox, Dock.Top);
            friends.Children.Add(_socialSearchBox);
            _socialListStack = new StackPanel();
            // As the last child of the friends DockPanel, the scroller fills the space below the
            // search box and scrolls once the list grows taller than that space.
            friends.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _socialListStack });
            _socialViews[0] = friends;
            // The account view is wrapped in a ScrollViewer, while the quick voice view is used
            // exactly as its builder returns it.
            _socialViews[1] = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = BuildSocialAccountManageView() };
            _socialViews[2] = BuildSocialQuickVoiceView();
            var views = new Grid { Margin = new Thickness(12, 0, 12, 12) };
            // The three views overlap in one cell, just like the center pages.
            foreach (UIElement view in _socialViews) views.Children.Add(view);
            social.Children.Add(views);
            Grid.SetColumn(social, 2);
            _hubScreen.Children.Add(social);
        }

        /// <summary>A small red unread counter, collapsed until RefreshChatBadges shows it.</summary>
        private Border MakeChatBadge(TextBlock lbl)
        {
            // This method styles the label passed in, and the caller keeps that label so it can
            // change the count text later.
            lbl.Foreground = Brushes.White;
            lbl.FontSize = 9.5;
            lbl.FontWeight = FontWeights.Bold;
            // Top-right alignment places the badge in the corner of a Grid such as the rail chat
            // icon. Inside the pill's horizontal StackPanel, it is placed after the text.
            return new Border
            {
                MinWidth = 16, Height = 16, CornerRadius = new CornerRadius(8), Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(6, 0, 0, 0), Background = BrushHex("#DC2626"), Child = lbl,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };
        }

        /// <summary>
        /// The server list overlay sits above the server chip at the bottom left of the overview.
        /// RebuildServerListItems fills _serverListStack from _serverNodes each time it opens, and
        /// the geo line shows where region detection placed the player.
        /// </summary>
        private void BuildServerPopup()
        {
            // The stack holds, from top to bottom, the title, the geo line and the scrolling
            // server list.
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = L.T("SUNUCU SEÇİMİ", "SERVER SELECTION"), Foreground = BrushHex("#E2B76B"), FontSize = 11, FontWeight = FontWeights.Bold });
            _serverPopupGeoLbl = new TextBlock { Foreground = BrushHex("#A1A1AA"), FontSize = 11, Margin = new Thickness(0, 2, 0, 8) };
            stack.Children.Add(_serverPopupGeoLbl);
            _serverListStack = new StackPanel();
            // MaxHeight 320 limits the list's height, and a longer list scrolls inside it.
            stack.Children.Add(new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _serverListStack });
            // Bottom-left alignment with a 48 px bottom margin lifts the overlay above the bottom
            // edge. The opacity percentage is divided in floating point, so a value of 85 gives
            // 0.85.
            _serverListPopup = new Border
            {
                Width = 380, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 48), Padding = new Thickness(12), CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(248, 16, 17, 24)), BorderBrush = BrushHex("#8A6B36"), BorderThickness = new Thickness(1),
                Opacity = _serverPopupOpacityPct / 100.0, Visibility = Visibility.Collapsed, Child = stack
            };
        }
    }
}
