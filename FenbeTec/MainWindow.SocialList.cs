/*
 * Builds the social panel's player list and the actions behind each row. RenderSocialList clears
 * the stack and refills it from snapshots of the incoming, sent and server-friend lists, the live
 * presence list and the local friend list. It adds each section through AddSocialSectionHeader,
 * AddFriendRequestRow and AddSocialRow, then asks for avatars of the ids it gathered. Each
 * AddSocialRow row carries menus from BuildPlayerContextMenu, whose chat-block action changes
 * state and re-renders the list. SendFriendRequest and RespondFriend send relay commands on a
 * thread-pool thread, then return to the UI thread through the Dispatcher to show a toast and
 * re-render.
 */
namespace FenbeTec {
    public sealed partial class MainWindow : System.Windows.Window {
        /// <summary>
        /// Rebuilds every row from scratch on each call, so it can run again after any change
        /// without leaving stale rows. It returns at once while the stack panel is still null.
        /// </summary>
        private void RenderSocialList() {
            if (_socialListStack == null) return;
            _socialListStack.Children.Clear();
            // A missing search box and null text both become an empty filter, and trimming means a
            // box holding only spaces also shows everyone.
            string filter = ((_socialSearchBox != null ? _socialSearchBox.Text : "") ?? "").Trim();
            // With no active id, me is empty, which matches no non-empty user id, so no one is
            // skipped as self.
            string me = _activeId ?? "";
            // Case-insensitive substring test: the filter "ali" matches "Kalista", since "ali" is
            // found at index 1. An empty filter matches every name.
            System.Func<string, bool> match = n => string.IsNullOrEmpty(filter) || n.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0;
            System.Collections.Generic.List<string> inReqs; System.Collections.Generic.List<string> outReqs; System.Collections.Generic.List<PresenceRow> serverFriends;
            // Copies the three shared lists while holding _friendLock, so the loops below read
            // stable snapshots even if another thread changes the originals during rendering.
            lock (_friendLock) { inReqs = new System.Collections.Generic.List<string>(_reqIn); outReqs = new System.Collections.Generic.List<string>(_reqOut); serverFriends = new System.Collections.Generic.List<PresenceRow>(_srvFriends); }

            // gelen arkadaşlık istekleri
            if (inReqs.Count > 0) {
                // Incoming requests are not run through the search filter, so they stay visible
                // whatever is typed.
                AddSocialSectionHeader(L.T("⚑ GELEN ARKADAŞLIK İSTEKLERİ  ", "⚑ INCOMING FRIEND REQUESTS  ") + inReqs.Count, "#F59E0B");
                foreach (var who in inReqs) AddFriendRequestRow(who);
            }

            System.Collections.Generic.List<PresenceRow> onFriends = new System.Collections.Generic.List<PresenceRow>();
            // Holds the lock on the presence list itself while walking it, and keeps only rows
            // that are not me, are friends by IsFriend and match the filter.
            lock (_livePresence) {
                foreach (var p in _livePresence) {
                    if (string.Equals(p.UserId, me, System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (!IsFriend(p.UserId)) continue;
                    if (!match(p.UserId)) continue;
                    onFriends.Add(p);
                }
            }
            // Sorts by user id ignoring case, so "bob" and "Bob" land together whatever order
            // presence arrived in.
            onFriends.Sort((a, b) => string.Compare(a.UserId, b.UserId, System.StringComparison.OrdinalIgnoreCase));
            if (onFriends.Count > 0) AddSocialSectionHeader(L.T("ARKADAŞLAR / ÇEVRİMİÇİ  ", "FRIENDS / ONLINE  ") + onFriends.Count, "#22C55E");
            foreach (var p in onFriends) {
                // Only a status equal to "Oyunda", ignoring case, gets the "#E2B76B" dot; every
                // other online status gets "#22C55E".
                bool inGame = string.Equals(p.Status, "Oyunda", System.StringComparison.OrdinalIgnoreCase);
                // Online rows pass isOnline and isFriend as true, which picks the gradient ring
                // and the gold friend border in AddSocialRow.
                AddSocialRow(p.UserId, LocalizedPresence(p.Status, p.Activity), inGame ? "#E2B76B" : "#22C55E", true, true);
            }
            var offNames = new System.Collections.Generic.List<string>();
            // Starts from the local friend list, then appends each server friend not already in it
            // ignoring case. Local ["Ada"] with server ["ada", "Bo"] gives ["Ada", "Bo"].
            var union = new System.Collections.Generic.List<string>(_friends);
            foreach (var f in serverFriends) if (!union.Exists(x => string.Equals(x, f.UserId, System.StringComparison.OrdinalIgnoreCase))) union.Add(f.UserId);
            foreach (var f in union) {
                // A friend found in the online list is not repeated here, so each friend appears
                // in only one of the two sections.
                if (onFriends.Exists(x => string.Equals(x.UserId, f, System.StringComparison.OrdinalIgnoreCase))) continue;
                if (string.Equals(f, me, System.StringComparison.OrdinalIgnoreCase)) continue;
                if (!match(f)) continue;
                offNames.Add(f);
            }
            // Unlike the other sections, this header is added even when its count is zero.
            AddSocialSectionHeader(L.T("ARKADAŞLAR / ÇEVRİMDIŞI  ", "FRIENDS / OFFLINE  ") + offNames.Count, "#71717A");
            foreach (var n in offNames) AddSocialRow(n, L.T("Çevrimdışı", "Offline"), "#71717A", false, true);

            // gönderilmiş, henüz cevaplanmamış istekler
            if (outReqs.Count > 0) {
                AddSocialSectionHeader(L.T("GÖNDERİLEN İSTEKLER  ", "SENT REQUESTS  ") + outReqs.Count, "#71717A");
                // Sent rows are filtered by the search text, but the header above counts all of
                // them. Passing isFriend false and pending true leaves both the add and the remove
                // action out of their menus.
                foreach (var n in outReqs) { if (!match(n)) continue; AddSocialRow(n, L.T("İstek bekleniyor", "Request pending"), "#F59E0B", false, false, true); }
            }

            // Sent requests do not count here, so the message can appear above a list that still
            // has sent-request rows.
            if (onFriends.Count == 0 && offNames.Count == 0 && inReqs.Count == 0)
                _socialListStack.Children.Add(new System.Windows.Controls.TextBlock { Text = L.T("Kimse bulunamadı.", "Nobody found."), Foreground = BrushHex("#71717A"), FontSize = 11.5, Margin = new System.Windows.Thickness(4, 6, 4, 6) });

            // görünen herkes için avatarlarını iste
            var ids = new System.Collections.Generic.List<string>();
            // The id list is not de-duplicated, and it includes unfiltered incoming and sent
            // requests, so a name can be requested twice or requested without being shown.
            if (!string.IsNullOrEmpty(me)) ids.Add(me);
            foreach (var p in onFriends) ids.Add(p.UserId);
            foreach (var n in offNames) ids.Add(n);
            foreach (var n in inReqs) ids.Add(n);
            foreach (var n in outReqs) ids.Add(n);
            RequestRosterAvatarsAsync(ids);
        }

        /// <summary>
        /// The value "#71717A" passed by the offline and sent headers is swapped for "#9CA3AF" in
        /// headers only, while rows keep the value they are given.
        /// </summary>
        private void AddSocialSectionHeader(string text, string hex) {
            _socialListStack.Children.Add(new System.Windows.Controls.TextBlock {
                Text = text,
                Foreground = BrushHex(hex == "#71717A" ? "#9CA3AF" : hex),
                FontSize = 10, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(4, 10, 2, 4)
            });
        }

        /// <summary>
        /// Builds a card for one incoming request whose two buttons call RespondFriend with true or
        /// false for this name.
        /// </summary>
        private void AddFriendRequestRow(string name) {
            var card = new System.Windows.Controls.Border {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 48, 32, 12)),
                BorderBrush = BrushHex("#8A6B36"), BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(7), Padding = new System.Windows.Thickness(8, 5, 6, 5),
                Margin = new System.Windows.Thickness(0, 2, 0, 2)
            };
            var dock = new System.Windows.Controls.DockPanel();
            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The actions panel is docked right and added before the name panel, so the name
            // panel, as the last child, takes the remaining width.
            System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Right);
            actions.Children.Add(MakeMiniIconBtn("✔", L.T("Kabul et", "Accept"), (s, e) => RespondFriend(name, true)));
            actions.Children.Add(MakeMiniIconBtn("✖", L.T("Reddet", "Decline"), (s, e) => RespondFriend(name, false)));
            dock.Children.Add(actions);
            var namePanel = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            namePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = name, Foreground = System.Windows.Media.Brushes.White, FontSize = 12, FontWeight = System.Windows.FontWeights.Bold });
            namePanel.Children.Add(new System.Windows.Controls.TextBlock { Text = L.T("seni arkadaş olarak eklemek istiyor", "wants to be your friend"), Foreground = BrushHex("#FDE68A"), FontSize = 10 });
            dock.Children.Add(namePanel);
            card.Child = dock;
            _socialListStack.Children.Add(card);
        }

        /// <summary>
        /// The row's ring, dot, text colours and menu depend on isOnline, isFriend and pending.
        /// Online and offline friend rows pass isFriend true, and sent-request rows pass pending
        /// true.
        /// </summary>
        private void AddSocialRow(string name, string sub, string dotHex, bool isOnline, bool isFriend, bool pending = false) {
            var rowBorder = new System.Windows.Controls.Border {
                CornerRadius = new System.Windows.CornerRadius(7), Padding = new System.Windows.Thickness(4, 3, 2, 3),
                Margin = new System.Windows.Thickness(0, 1, 0, 1), Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var grid = new System.Windows.Controls.Grid();
            // Three columns: a fixed 34-pixel avatar cell, a star column for the name text that
            // takes the spare width, and an auto-sized column for the buttons.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(34) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // The ring's fill depends on isOnline, and its border colour and width depend on
            // isFriend, so the ring alone tells friend from non-friend and online from offline.
            var ring = new System.Windows.Controls.Border {
                Width = 30, Height = 30, CornerRadius = new System.Windows.CornerRadius(15),
                Background = isOnline ? new System.Windows.Media.LinearGradientBrush(Hex("#5A0D12"), Hex("#211E1B"), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)) : (System.Windows.Media.Brush)BrushHex("#171A24"),
                BorderBrush = isFriend ? BrushHex(isOnline ? "#F1CC7E" : "#B8893B") : BrushHex("#343C50"), BorderThickness = new System.Windows.Thickness(isFriend ? 1.5 : 1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            var avatar = GetAvatarForPlayer(name);
            // The avatar content is 27 pixels wide, so it sits inside the 30-pixel ring without
            // covering its border.
            ring.Child = BuildCircularAvatarContent(avatar, 27, name, 12, isOnline ? "#F4D078" : "#B4BCCB");
            var dot = new System.Windows.Shapes.Ellipse {
                Width = 9, Height = 9, Fill = BrushHex(dotHex), Stroke = BrushHex("#0D1017"), StrokeThickness = 1.6,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom
            };
            // The ring and the status dot share one 30×30 grid cell, and the dot's right and
            // bottom alignment overlays it on the ring's lower-right corner.
            var avWrap = new System.Windows.Controls.Grid { Width = 30, Height = 30, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            avWrap.Children.Add(ring); avWrap.Children.Add(dot);
            System.Windows.Controls.Grid.SetColumn(avWrap, 0); grid.Children.Add(avWrap);

            var textPanel = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The name gets a star prefix for friends and a "blocked" suffix when it is in
            // _chatBlocked at render time.
            textPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = (isFriend ? "★ " : "") + name + (_chatBlocked.Contains(name) ? L.T("  (engelli)", "  (blocked)") : ""), Foreground = isOnline ? System.Windows.Media.Brushes.White : BrushHex("#D4D8E2"), FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            // Online rows colour the status line with the dot colour, and offline rows use a fixed
            // grey-blue.
            textPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = sub, Foreground = BrushHex(isOnline ? dotHex : "#7C8599"), FontSize = 10.5, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            System.Windows.Controls.Grid.SetColumn(textPanel, 1); grid.Children.Add(textPanel);

            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            actions.Children.Add(MakeMiniIconBtn("💬", L.T("Mesaj gönder", "Send message"), (s, e) => OpenChatWindow(name)));
            var moreBtn = MakeMiniIconBtn("⋯", L.T("Diğer seçenekler", "More options"), null);
            // A fresh menu is built on each click and opened below the button, so it reads the
            // block state at the moment of the click.
            moreBtn.Click += (s, e) => {
                var menu = BuildPlayerContextMenu(name, isFriend, pending);
                menu.PlacementTarget = moreBtn; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true;
            };
            actions.Children.Add(moreBtn);
            System.Windows.Controls.Grid.SetColumn(actions, 2); grid.Children.Add(actions);

            rowBorder.Child = grid;
            rowBorder.BorderThickness = new System.Windows.Thickness(1);
            rowBorder.BorderBrush = System.Windows.Media.Brushes.Transparent;
            // The right-click menu is built once here. Its block label reflects the state at
            // render time, which is why the block action re-renders the list.
            rowBorder.ContextMenu = BuildPlayerContextMenu(name, isFriend, pending);
            // The border brush starts transparent rather than null, so the hover outline can
            // appear without the row's layout shifting.
            rowBorder.MouseEnter += (s, e) => { rowBorder.Background = BrushHex("#1B191C"); rowBorder.BorderBrush = BrushHex("#4E3C22"); };
            rowBorder.MouseLeave += (s, e) => { rowBorder.Background = System.Windows.Media.Brushes.Transparent; rowBorder.BorderBrush = System.Windows.Media.Brushes.Transparent; };
            // Only a double click opens chat, and a single click does nothing.
            rowBorder.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) OpenChatWindow(name); };
            _socialListStack.Children.Add(rowBorder);
        }

        /// <summary>
        /// Builds a fully restyled menu: a non-clickable name header, then chat, a friend action
        /// chosen by isFriend and pending, copy and block toggle, and after a separator, report.
        /// </summary>
        private System.Windows.Controls.ContextMenu BuildPlayerContextMenu(string name, bool isFriend, bool pending = false) {
            var cm = new System.Windows.Controls.ContextMenu();
            // The menu's own chrome is cleared and the shadow turned off, so only the template
            // border below is drawn, with its own DropShadowEffect.
            cm.Background = System.Windows.Media.Brushes.Transparent; cm.BorderBrush = System.Windows.Media.Brushes.Transparent; cm.BorderThickness = new System.Windows.Thickness(0); cm.HasDropShadow = false; cm.FontSize = 12.5;
            // Replaces the whole ContextMenu template with a rounded Border that holds an
            // ItemsPresenter, so the items added below render inside that border.
            var cmTemplate = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ContextMenu));
            var cmBorder = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            cmBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.LinearGradientBrush(Hex("#141722"), Hex("#0D0F16"), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)));
            cmBorder.SetValue(System.Windows.Controls.Border.BorderBrushProperty, BrushHex("#B8893B"));
            cmBorder.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1.2));
            cmBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(10));
            cmBorder.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(6));
            cmBorder.SetValue(System.Windows.FrameworkElement.MinWidthProperty, 208d);
            cmBorder.SetValue(System.Windows.UIElement.EffectProperty, new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 18, ShadowDepth = 4, Opacity = 0.78 });
            var cmPresenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter));
            cmBorder.AppendChild(cmPresenter);
            cmTemplate.VisualTree = cmBorder;
            cm.Template = cmTemplate;

            // Each separator gets its own template, drawn as a 1-pixel line with 4-pixel margins.
            System.Action addSep = () => {
                var sep = new System.Windows.Controls.Separator();
                var sepTpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Separator));
                var sepBorder = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                sepBorder.SetValue(System.Windows.FrameworkElement.HeightProperty, 1d);
                sepBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, BrushHex("#2B241A"));
                sepBorder.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(4, 4, 4, 4));
                sepTpl.VisualTree = sepBorder;
                sep.Template = sepTpl;
                cm.Items.Add(sep);
            };

            // başlık: değiştirilemeyen, tıklanamayan oyuncu adı
            var nameHeader = new System.Windows.Controls.MenuItem { StaysOpenOnClick = true, IsHitTestVisible = false };
            // The header item is not hit-testable and stays open on click, so it shows the name
            // without acting as a command.
            var nhTpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.MenuItem));
            var nhBorder = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            nhBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, BrushHex("#191D2B"));
            nhBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(6));
            nhBorder.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(9, 6, 9, 6));
            nhBorder.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 0, 0, 2));
            var nhStack = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
            nhStack.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
            var nhDot = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            // An 8×8 diamond drawn as a path in front of the name.
            nhDot.SetValue(System.Windows.Shapes.Path.DataProperty, System.Windows.Media.Geometry.Parse("M 4,0 L 8,4 L 4,8 L 0,4 Z"));
            nhDot.SetValue(System.Windows.Shapes.Shape.FillProperty, BrushHex("#F4D078"));
            nhDot.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            nhDot.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 0, 8, 0));
            nhStack.AppendChild(nhDot);
            var nhText = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            // Friends get a "  •  ★" suffix after the name.
            nhText.SetValue(System.Windows.Controls.TextBlock.TextProperty, name + (isFriend ? "  •  ★" : ""));
            nhText.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, BrushHex("#F4D078"));
            nhText.SetValue(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.Bold);
            nhText.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 12.5d);
            nhText.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            nhStack.AppendChild(nhText);
            nhBorder.AppendChild(nhStack);
            nhTpl.VisualTree = nhBorder;
            nameHeader.Template = nhTpl;
            cm.Items.Add(nameHeader);
            addSep();

            // Adds one action row. Its template gives names to three parts ("rowBd", "icBg",
            // "lblTxt"), and the highlight trigger targets those names, so a renamed part must be
            // renamed in the setters too.
            System.Action<string, string, string, System.Action> addAct = (glyph, iconHex, text, act) => {
                var mi = new System.Windows.Controls.MenuItem { Cursor = System.Windows.Input.Cursors.Hand };
                var miTpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.MenuItem));
                var rowBd = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                rowBd.Name = "rowBd";
                rowBd.SetValue(System.Windows.Controls.Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                rowBd.SetValue(System.Windows.Controls.Border.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
                rowBd.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
                rowBd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(7));
                rowBd.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(6, 5, 10, 5));
                rowBd.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 1, 0, 1));
                var rowPanel = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
                rowPanel.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
                var iconBg = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                iconBg.Name = "icBg"; iconBg.SetValue(System.Windows.FrameworkElement.WidthProperty, 24d); iconBg.SetValue(System.Windows.FrameworkElement.HeightProperty, 24d);
                iconBg.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(6)); iconBg.SetValue(System.Windows.Controls.Border.BackgroundProperty, BrushHex("#1A1E2B"));
                iconBg.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 0, 9, 0));
                var iconTxt = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                iconTxt.SetValue(System.Windows.Controls.TextBlock.TextProperty, glyph); iconTxt.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 12d);
                iconTxt.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, BrushHex(iconHex)); iconTxt.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center); iconTxt.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                iconBg.AppendChild(iconTxt); rowPanel.AppendChild(iconBg);
                var lbl = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                lbl.Name = "lblTxt";
                lbl.SetValue(System.Windows.Controls.TextBlock.TextProperty, text);
                lbl.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, BrushHex("#E5E7EB")); lbl.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 12.2); lbl.SetValue(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.Medium);
                lbl.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                rowPanel.AppendChild(lbl);
                rowBd.AppendChild(rowPanel);
                miTpl.VisualTree = rowBd;
                // While the item is highlighted, by mouse or keyboard, the trigger darkens the row
                // and the icon box and turns the label white, and the setters revert when
                // highlighting ends.
                var miTrigger = new System.Windows.Trigger { Property = System.Windows.Controls.MenuItem.IsHighlightedProperty, Value = true };
                miTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, BrushHex("#241E1A"), "rowBd"));
                miTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, BrushHex("#6B5328"), "rowBd"));
                miTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, BrushHex("#2B231B"), "icBg"));
                miTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White, "lblTxt"));
                miTpl.Triggers.Add(miTrigger);
                mi.Template = miTpl;
                // A click invokes the action passed in, and each lambda captures name from the
                // enclosing call.
                mi.Click += (s, e) => act();
                cm.Items.Add(mi);
            };

            addAct("💬", "#38BDF8", L.T("Mesaj Gönder", "Send Message"), () => OpenChatWindow(name));
            // Friends get Remove, non-friends get Add unless a request is pending, and a pending
            // sent request gets neither.
            if (isFriend) addAct("✖", "#FB7185", L.T("Arkadaşlıktan Çıkar", "Remove Friend"), () => RemoveFriend(name));
            else if (!pending) addAct("➕", "#34D399", L.T("Arkadaş Ekle (istek gönder)", "Add Friend (send request)"), () => SendFriendRequest(name));
            // Clipboard failures are swallowed, so no toast appears in that case.
            addAct("📋", "#F4D078", L.T("Adı Kopyala", "Copy Name"), () => { try { System.Windows.Clipboard.SetText(name); ShowToast(L.T("Kopyalandı: ", "Copied: ") + name); } catch { } });
            // The block state is captured when the menu is built, and both the label and the
            // toggle use this captured value.
            bool blocked = _chatBlocked.Contains(name);
            addAct(blocked ? "🔊" : "🔇", blocked ? "#34D399" : "#FBBF24", blocked ? L.T("Sohbet Engelini Kaldır", "Unblock in Chat") : L.T("Sohbette Engelle", "Block in Chat"), () => {
                if (blocked) _chatBlocked.Remove(name); else _chatBlocked.Add(name);
                // Saves, then redraws the social list and chat, so the suffix, the menus and the
                // chat view pick up the new block state.
                SaveBlockedList(); RenderSocialList(); RenderChatAll();
                ShowToast(blocked ? L.T("Engel kaldırıldı: ", "Unblocked: ") + name : L.T("Sohbette engellendi: ", "Blocked in chat: ") + name);
            });
            addSep();
            // Fills the report form's suspect box with the name before switching pages, so the
            // form opens pre-filled.
            addAct("🛡", "#F87171", L.T("Oyuncuyu Raporla", "Report Player"), () => { _repSuspectBox.Text = name; SwitchCenterPage(3); });
            return cm;
        }

        /// <summary>
        /// Adds the name to the local friend list at once, then sends the request in the
        /// background, so the name appears as a friend even if the relay does not answer.
        /// </summary>
        private void SendFriendRequest(string name) {
            string me = _activeId;
            // Does nothing without an active id or a target name.
            if (string.IsNullOrEmpty(me) || string.IsNullOrEmpty(name)) return;
            // The case-insensitive check keeps "Bo" and "bo" from both being added, and the list
            // is saved only when it changed.
            if (!_friends.Exists(x => string.Equals(x, name, System.StringComparison.OrdinalIgnoreCase))) { _friends.Add(name); SaveFriendsList(); }
            // The relay round trip runs on a thread-pool thread so the UI does not wait on it.
            // Exceptions inside are swallowed.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                try {
                    // Sends "FRIEND_REQ|me|name" with each part passed through SanitizeRelayField
                    // before joining.
                    string resp = SendRelayCommand("FRIEND_REQ|" + SanitizeRelayField(me) + "|" + SanitizeRelayField(name));
                    RefreshFriendStateBackground(me);
                    // Toasts and rendering touch WPF elements, so they are posted back to the
                    // window's Dispatcher.
                    Dispatcher.BeginInvoke(new System.Action(() => {
                        // A null reply means the request was not sent, a reply containing
                        // "ALREADY" means already friends, and any other reply counts as sent. The
                        // list is redrawn in every case.
                        if (resp == null) ShowToast(L.T("İstek gönderilemedi; yerel listeye eklendi.", "Request not sent; added to your local list."));
                        else if (resp.Contains("ALREADY")) ShowToast(L.T("Zaten arkadaşsınız: ", "Already friends: ") + name);
                        else ShowToast(L.T("Arkadaşlık isteği gönderildi: ", "Friend request sent: ") + name);
                        RenderSocialList();
                    }));
                } catch { }
            });
        }

        /// <summary>
        /// Sends an accept or decline for an incoming request on a thread-pool thread, then updates
        /// the UI through the Dispatcher.
        /// </summary>
        private void RespondFriend(string name, bool accept) {
            string me = _activeId;
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                try {
                    // Sends "FRIEND_RESP|me|name|accept" or the same ending in "decline".
                    string resp = SendRelayCommand("FRIEND_RESP|" + SanitizeRelayField(me) + "|" + SanitizeRelayField(name) + "|" + (accept ? "accept" : "decline"));
                    RefreshFriendStateBackground(me);
                    Dispatcher.BeginInvoke(new System.Action(() => {
                        // On a null reply the local list is left as it is and the panel is not
                        // redrawn.
                        if (resp == null) { ShowToast(L.T("Sunucuya ulaşılamadı.", "Server unreachable.")); return; }
                        // Accepting adds the name to the local friend list if it is not already
                        // there ignoring case, then saves. Declining changes nothing locally.
                        if (accept && !_friends.Exists(x => string.Equals(x, name, System.StringComparison.OrdinalIgnoreCase))) { _friends.Add(name); SaveFriendsList(); }
                        ShowToast(accept ? L.T("Artık arkadaşsınız: ", "You are now friends: ") + name : L.T("İstek reddedildi: ", "Request declined: ") + name);
                        RenderSocialList();
                    }));
                } catch { }
            });
        }
    }
}
