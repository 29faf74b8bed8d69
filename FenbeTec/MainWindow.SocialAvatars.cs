/*
 * Runs the social side panel of the launcher window and works out which avatar to show for each
 * player. Removing a friend or unblocking a player changes the local lists at once, saves them and
 * redraws the panel; a friend removal also sends a relay command from a thread-pool thread. An
 * avatar comes from one of three places, in this order: a custom bitmap downloaded from a URL, a
 * 64-pixel portrait cut from an embedded image sheet by refObjId, or a logo or letter fallback.
 * RequestRosterAvatarsAsync and FetchOwnProfileAsync post to the profile service off the UI
 * thread, fill _rosterAvatarCache, and then ask the Dispatcher to redraw. In this file, every
 * avatar cache and the in-flight set are read and written only inside _avatarLock.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Drops a friend locally first, from both the saved list and the server presence rows,
        /// then tells the relay in the background. The UI does not wait for the network.
        /// </summary>
        private void RemoveFriend(string name)
        {
            // The active id is read before the work item is queued, so the relay command names the
            // account that was active at removal time even if the user switches accounts before
            // the worker runs.
            string me = _activeId;
            // Matches ignore case and remove every equal entry. A name that is not in the list
            // changes nothing.
            _friends.RemoveAll((string x) => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            SaveFriendsList();
            // The presence rows are changed only while holding _friendLock, and rows are matched
            // on UserId ignoring case.
            lock (_friendLock)
            {
                _srvFriends.RemoveAll((PresenceRow x) => string.Equals(x.UserId, name, StringComparison.OrdinalIgnoreCase));
            }

            // Redraws after both lists are updated, so the row disappears without waiting for the
            // relay.
            RenderSocialList();
            // Any exception from the send is swallowed. The local removal stays in place, with no
            // retry and no message to the user.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    // The command has three pipe-separated fields: the verb, the sender and the
                    // removed name, each passed through SanitizeRelayField.
                    SendRelayCommand("FRIEND_REMOVE|" + SanitizeRelayField(me) + "|" + SanitizeRelayField(name));
                }
                catch
                {
                }
            });
            ShowToast(L.T("Arkadaşlıktan çıkarıldı: ", "Removed from friends: ") + name);
        }

        /// <summary>
        /// Builds the account-management view: an account switcher, an add-friend input and the
        /// blocked-player list. Each call creates a new _sideAccountCombo and _addFriendBox and
        /// stores them in those fields, replacing any earlier controls.
        /// </summary>
        private UIElement BuildSocialAccountManageView()
        {
            var sp = new StackPanel { Margin = new Thickness(2, 4, 2, 0) };
            sp.Children.Add(new TextBlock { Text = L.T("HESAP DEĞİŞTİR", "SWITCH ACCOUNT"), Foreground = BrushHex("#E2B76B"), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
            // The combo is created empty here. Selection changes are routed to
            // OnSideAccountChanged.
            _sideAccountCombo = new ComboBox { Height = 32, Background = BrushHex("#20222A"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 8) };
            _sideAccountCombo.SelectionChanged += OnSideAccountChanged;
            sp.Children.Add(_sideAccountCombo);
            Button swBtn = MakeSecondaryButton(L.T("+ Başka hesapla giriş yap", "+ Sign in with another account"));
            swBtn.Margin = new Thickness(0, 0, 0, 16);
            // Signing in with another account goes through a full launcher logout.
            swBtn.Click += delegate { PerformLauncherLogout(); };
            sp.Children.Add(swBtn);
            sp.Children.Add(new TextBlock { Text = L.T("ARKADAŞ EKLE", "ADD FRIEND"), Foreground = BrushHex("#E2B76B"), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
            _addFriendBox = MakeTextBox();
            _addFriendBox.Height = 32;
            _addFriendBox.ToolTip = L.T("Hesap adı (kullanıcı adı)", "Account name (username)");
            sp.Children.Add(_addFriendBox);
            Button addBtn = MakePrimaryButton(L.T("➕ İstek Gönder", "➕ Send Request"), "#9E141B", "#C82028");
            addBtn.Height = 34;
            addBtn.FontSize = 12;
            // The button and the Enter key share this delegate, so both follow the same checks.
            Action doAdd = delegate
            {
                // A null box text is treated as empty, and input that is only whitespace is
                // ignored without a message.
                string friendName = (_addFriendBox.Text ?? "").Trim();
                if (friendName.Length == 0) return;
                // The self check ignores case, so entering "ABC" while signed in as "abc" is
                // refused.
                if (string.Equals(friendName, _activeId, StringComparison.OrdinalIgnoreCase))
                {
                    ShowToast(L.T("Kendinizi ekleyemezsiniz.", "You cannot add yourself."));
                    return;
                }

                // The box is cleared before the request is sent, and the view then switches to
                // social tab index 0.
                _addFriendBox.Text = "";
                SendFriendRequest(friendName);
                SwitchSocialTab(0);
            };
            addBtn.Click += delegate { doAdd(); };
            _addFriendBox.KeyDown += delegate (object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Return) doAdd();
            };
            sp.Children.Add(addBtn);
            sp.Children.Add(new TextBlock { Text = L.T("ENGELLENENLER", "BLOCKED"), Foreground = BrushHex("#E2B76B"), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 6) });
            // The placeholder text appears only when the list is empty, in which case the loop
            // below adds nothing.
            if (_chatBlocked.Count == 0)
                sp.Children.Add(new TextBlock { Text = L.T("Engellenen oyuncu yok.", "No blocked players."), Foreground = BrushHex("#71717A"), FontSize = 11 });
            foreach (string b in _chatBlocked)
            {
                // A local copy, so each unblock handler holds its own name.
                string who = b;
                DockPanel blockedRow = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                // Unblocking removes the name, saves the list, and redraws both the social list
                // and the chat so messages from that player are re-evaluated.
                Button unblockBtn = MakeMiniIconBtn("🔊", L.T("Engeli kaldır", "Unblock"), new RoutedEventHandler(delegate
                {
                    _chatBlocked.Remove(who);
                    SaveBlockedList();
                    ShowToast(L.T("Engel kaldırıldı: ", "Unblocked: ") + who);
                    RenderSocialList();
                    RenderChatAll();
                }));
                // The button is docked right and added before the text block, so the name, as the
                // last child, fills the remaining width.
                DockPanel.SetDock(unblockBtn, Dock.Right);
                blockedRow.Children.Add(unblockBtn);
                blockedRow.Children.Add(new TextBlock { Text = who, Foreground = BrushHex("#D4D4D8"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
                sp.Children.Add(blockedRow);
            }

            return sp;
        }

        /// <summary>
        /// Returns a frozen 64×64 crop of the embedded face sheet for known refObjIds and null for
        /// anything else. Successful crops are cached per id under _avatarLock.
        /// </summary>
        private BitmapSource GetCharacterPortrait(int refObjId)
        {
            if (refObjId <= 0) return null;
            lock (_avatarLock)
            {
                BitmapSource cached;
                if (_charFaceCache.TryGetValue(refObjId, out cached)) return cached;
                // _facesLoaded is set before the load is attempted, so the sheet is loaded at most
                // once. A missing resource or a decode failure is not retried, and _facesSheet
                // stays null.
                if (!_facesLoaded)
                {
                    _facesLoaded = true;
                    try
                    {
                        System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                        using (System.IO.Stream s = asm.GetManifestResourceStream("faces.png"))
                        {
                            if (s != null)
                            {
                                BitmapImage b = new BitmapImage();
                                b.BeginInit();
                                b.StreamSource = s;
                                // OnLoad reads all the pixels during EndInit, so the stream can be
                                // disposed when the using block ends. Freezing lets other threads
                                // read the bitmap.
                                b.CacheOption = BitmapCacheOption.OnLoad;
                                b.EndInit();
                                b.Freeze();
                                _facesSheet = b;
                            }
                        }
                    }
                    catch
                    {
                        _facesSheet = null;
                    }
                }

                // The sheet must hold at least 13 columns and 4 rows of 64-pixel cells, which is
                // 832×256 pixels.
                if (_facesSheet == null || _facesSheet.PixelWidth < 13 * 64 || _facesSheet.PixelHeight < 4 * 64)
                    return null;
                // There are four ranges of 13 consecutive ids, mapped to rows 0 to 3. The column
                // is the offset within the range. For example, 1925 gives row 1 and column 5,
                // which is the cell at x=320, y=64.
                int row = -1, col = -1;
                if (refObjId >= 1907 && refObjId <= 1919)
                {
                    row = 0;
                    col = refObjId - 1907;
                }
                else if (refObjId >= 1920 && refObjId <= 1932)
                {
                    row = 1;
                    col = refObjId - 1920;
                }
                else if (refObjId >= 14875 && refObjId <= 14887)
                {
                    row = 2;
                    col = refObjId - 14875;
                }
                else if (refObjId >= 14888 && refObjId <= 14900)
                {
                    row = 3;
                    col = refObjId - 14888;
                }

                // Ids outside the ranges keep the value -1 and return null. That null is not
                // cached, so each later lookup of such an id runs these range checks again.
                if (row < 0 || col < 0 || col >= 13) return null;
                try
                {
                    CroppedBitmap cb = new CroppedBitmap(_facesSheet, new Int32Rect(col * 64, row * 64, 64, 64));
                    cb.Freeze();
                    // Only successful crops are stored.
                    _charFaceCache[refObjId] = cb;
                    return cb;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The name is trimmed before the cache lookup. A custom bitmap wins over a character
        /// portrait. On a cache miss this returns null and fetches nothing; only
        /// RequestRosterAvatarsAsync or FetchOwnProfileAsync fill the cache.
        /// </summary>
        private ImageSource GetAvatarForPlayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (_avatarLock)
            {
                RosterAvatarInfo inf;
                if (_rosterAvatarCache.TryGetValue(name.Trim(), out inf) && inf != null)
                {
                    if (inf.CustomBitmap != null)
                        return inf.CustomBitmap;
                    // GetCharacterPortrait takes _avatarLock again while it is already held here.
                    // This works because Monitor locks are reentrant on the same thread.
                    if (inf.RefObjId > 0)
                        return GetCharacterPortrait(inf.RefObjId);
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the current user's avatar from the first source that yields an image. The order
        /// is: custom profile bitmap, preferred character portrait, first profile character, the
        /// SQL character name, then the account id.
        /// </summary>
        private ImageSource GetOwnBestAvatar()
        {
            if (_myProfile != null && _myProfile.CustomBitmap != null) return _myProfile.CustomBitmap;
            if (_preferredCharRefObjId > 0)
            {
                ImageSource preferredPortrait = GetCharacterPortrait(_preferredCharRefObjId);
                if (preferredPortrait != null) return preferredPortrait;
            }

            // Tried when the preferred id is unset or does not map to a portrait cell.
            if (_myProfile != null && _myProfile.Chars.Count > 0)
            {
                ImageSource first = GetCharacterPortrait(_myProfile.Chars[0].RefObjId);
                if (first != null) return first;
            }

            // These last two steps depend on _rosterAvatarCache entries, which
            // FetchOwnProfileAsync also writes under the account id and each character name.
            if (!string.IsNullOrEmpty(_sqlCharName))
            {
                ImageSource bySql = GetAvatarForPlayer(_sqlCharName);
                if (bySql != null) return bySql;
            }

            if (!string.IsNullOrEmpty(_activeId)) return GetAvatarForPlayer(_activeId);
            return null;
        }

        /// <summary>
        /// With an image, it fills an ellipse using UniformToFill, so non-square images are cropped
        /// rather than stretched. Without one, it shows the first character of fallbackLetter in
        /// upper case, or "U" when that is empty.
        /// </summary>
        private static UIElement BuildCircularAvatarContent(ImageSource img, double size, string fallbackLetter, double fontSize, string fgHex)
        {
            if (img != null)
                return new Ellipse { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Fill = new ImageBrush(img) { Stretch = Stretch.UniformToFill } };
            return new TextBlock
            {
                Text = string.IsNullOrEmpty(fallbackLetter) ? "U" : fallbackLetter.Substring(0, 1).ToUpperInvariant(),
                Foreground = BrushHex(fgHex),
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Updates up to three avatar holders, skipping any that is null. Each uses the same
        /// fallback: face, then the embedded logo, then a letter. The logo is reloaded on every
        /// call.
        /// </summary>
        private void RefreshOwnAvatarUi()
        {
            ImageSource face = GetOwnBestAvatar();
            ImageSource logo = LoadEmbeddedImage("ur_logo.png");
            // With no active account, the letter fallback shows "U".
            string id = !string.IsNullOrEmpty(_activeId) ? _activeId : "U";
            if (_profileAvatarCircle != null)
            {
                if (face != null)
                    _profileAvatarCircle.Child = BuildCircularAvatarContent(face, 32, id, 13, "#E2B76B");
                else if (logo != null)
                    _profileAvatarCircle.Child = new System.Windows.Controls.Image { Source = logo, Width = 26, Height = 26, Stretch = Stretch.Uniform };
                else
                    _profileAvatarCircle.Child = BuildCircularAvatarContent(null, 32, id, 13, "#E2B76B");
            }

            if (_popAvatarBorder != null)
            {
                if (face != null)
                    _popAvatarBorder.Child = BuildCircularAvatarContent(face, 34, id, 14, "#E2B76B");
                else if (logo != null)
                    _popAvatarBorder.Child = new System.Windows.Controls.Image { Source = logo, Width = 30, Height = 30, Stretch = Stretch.Uniform };
                else
                    _popAvatarBorder.Child = BuildCircularAvatarContent(null, 34, id, 14, "#E2B76B");
            }

            if (_profPreviewAvatar != null)
            {
                if (face != null)
                    _profPreviewAvatar.Child = BuildCircularAvatarContent(face, 86, id, 30, "#F4D078");
                else if (logo != null)
                    _profPreviewAvatar.Child = new System.Windows.Controls.Image { Source = logo, Width = 64, Height = 64, Stretch = Stretch.Uniform };
                else
                    _profPreviewAvatar.Child = BuildCircularAvatarContent(null, 86, id, 30, "#F4D078");
            }
        }

        /// <summary>
        /// Sets process-wide ServicePointManager options, which apply to every later WebClient in
        /// the process. Tls, Tls11 and Tls12 are enabled. Expect100Continue is turned off, so a
        /// POST body is sent without first waiting for a 100-Continue reply. Failures are ignored.
        /// </summary>
        private static void EnsureProfileTls()
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
            }

            try
            {
                System.Net.ServicePointManager.Expect100Continue = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills in a missing _activePw from the saved account whose Id matches _activeId (ignoring
        /// case) and has a non-empty Pw; the first match wins. Returns true only when both the id
        /// and the password are non-empty.
        /// </summary>
        private bool EnsureProfileCredentials()
        {
            if (!string.IsNullOrEmpty(_activeId) && string.IsNullOrEmpty(_activePw) && _accounts != null)
            {
                foreach (SavedAccount a in _accounts)
                {
                    if (string.Equals(a.Id, _activeId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(a.Pw))
                    {
                        _activePw = a.Pw;
                        break;
                    }
                }
            }

            return !string.IsNullOrEmpty(_activeId) && !string.IsNullOrEmpty(_activePw);
        }

        /// <summary>
        /// Blocking download on the calling thread; in this file it is called only from thread-pool
        /// workers. Only absolute http or https URLs are accepted, and results are cached by the
        /// exact URL string.
        /// </summary>
        private BitmapSource DownloadAvatarBitmap(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            Uri avatarUri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out avatarUri)) return null;
            if (!string.Equals(avatarUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && !string.Equals(avatarUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;
            lock (_avatarLock)
            {
                BitmapSource cached;
                // The lock is released before downloading, so network time never blocks other
                // cache readers.
                if (_urlBitmapCache.TryGetValue(url, out cached)) return cached;
            }

            try
            {
                EnsureProfileTls();
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    wc.Headers.Add("User-Agent", "ZENVEVEX-Launcher/1.509");
                    byte[] raw = wc.DownloadData(avatarUri);
                    // A payload of 32 bytes or fewer is rejected without being cached. Failures
                    // also return null uncached, so a later call tries the download again.
                    if (raw == null || raw.Length <= 32) return null;
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(raw))
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.StreamSource = ms;
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        // Freezing is required because the bitmap is built on a worker thread and
                        // later shown by the UI thread.
                        bmp.Freeze();
                        lock (_avatarLock)
                        {
                            _urlBitmapCache[url] = bmp;
                        }
                        return bmp;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Sends the form fields as a URL-encoded POST to ProfileApiUrl and decodes the reply as
        /// UTF-8. Exceptions reach the caller, and both callers in this file catch them.
        /// </summary>
        private string PostProfileApi(System.Collections.Specialized.NameValueCollection form)
        {
            EnsureProfileTls();
            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Headers.Add("User-Agent", "ZENVEVEX-Launcher/1.509");
                byte[] rb = wc.UploadValues(ProfileApiUrl, "POST", form);
                return System.Text.Encoding.UTF8.GetString(rb ?? new byte[0]);
            }
        }

        /// <summary>
        /// Asks the profile service for avatar data for a batch of names. Names that are in flight
        /// or were fetched recently are skipped; the rest are fetched on a worker thread, and the
        /// panel is redrawn when anything drawable arrives.
        /// </summary>
        private void RequestRosterAvatarsAsync(System.Collections.Generic.IEnumerable<string> names)
        {
            if (names == null) return;
            System.Collections.Generic.List<string> toFetch = new System.Collections.Generic.List<string>();
            // A cache entry fetched less than three minutes ago counts as fresh and is not
            // requested again.
            DateTime stale = DateTime.UtcNow.AddMinutes(-3);
            lock (_avatarLock)
            {
                foreach (string rawName in names)
                {
                    string n = (rawName ?? "").Trim();
                    // Names that are blank or longer than 64 characters after trimming are
                    // skipped.
                    if (n.Length == 0 || n.Length > 64) continue;
                    // Names already being fetched by an earlier call are skipped, so overlapping
                    // calls never request the same name twice.
                    if (_rosterAvatarInFlight.Contains(n)) continue;
                    RosterAvatarInfo existing;
                    if (_rosterAvatarCache.TryGetValue(n, out existing) && existing != null && existing.FetchedUtc > stale) continue;
                    _rosterAvatarInFlight.Add(n);
                    toFetch.Add(n);
                    // At most 55 names are sent per call. Names after the cut-off are not marked,
                    // so a later call picks them up.
                    if (toFetch.Count >= 55) break;
                }
            }

            if (toFetch.Count == 0) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                bool anyUi = false;
                try
                {
                    System.Collections.Specialized.NameValueCollection form = new System.Collections.Specialized.NameValueCollection();
                    form["action"] = "roster_avatars";
                    form["names"] = string.Join(",", toFetch.ToArray());
                    string json = PostProfileApi(form);
                    System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var raw = ser.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
                    // The reply must be a JSON object with ok true. Its items object is keyed by
                    // player name.
                    if (raw != null && raw.ContainsKey("ok") && Convert.ToBoolean(raw["ok"]))
                    {
                        var items = raw.ContainsKey("items") ? raw["items"] as System.Collections.Generic.Dictionary<string, object> : null;
                        if (items != null)
                        {
                            foreach (var kv in items)
                            {
                                var item = kv.Value as System.Collections.Generic.Dictionary<string, object>;
                                if (item == null) continue;
                                RosterAvatarInfo inf = new RosterAvatarInfo
                                {
                                    Jid = item.ContainsKey("jid") ? Convert.ToInt32(item["jid"]) : 0,
                                    CharName = item.ContainsKey("charName") ? Convert.ToString(item["charName"]) : "",
                                    RefObjId = item.ContainsKey("refObjId") ? Convert.ToInt32(item["refObjId"]) : 0,
                                    Level = item.ContainsKey("level") ? Convert.ToInt32(item["level"]) : 0,
                                    Guild = item.ContainsKey("guild") ? Convert.ToString(item["guild"]) : "",
                                    AvatarUrl = item.ContainsKey("avatarUrl") ? Convert.ToString(item["avatarUrl"]) : "",
                                    FetchedUtc = DateTime.UtcNow
                                };
                                // Each custom avatar is downloaded on this same worker, one item
                                // after another.
                                if (!string.IsNullOrEmpty(inf.AvatarUrl))
                                    inf.CustomBitmap = DownloadAvatarBitmap(inf.AvatarUrl);
                                lock (_avatarLock)
                                {
                                    // The entry is stored under the key the server returned, which
                                    // may differ in spelling from the requested name.
                                    _rosterAvatarCache[kv.Key] = inf;
                                }

                                if (inf.CustomBitmap != null || inf.RefObjId > 0)
                                    anyUi = true;
                            }
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    // In-flight marks are cleared even after an exception. Since no cache entry is
                    // written on failure, those names can be requested again right away.
                    lock (_avatarLock)
                    {
                        foreach (string n in toFetch)
                        {
                            _rosterAvatarInFlight.Remove(n);
                        }
                    }
                }

                // The redraw is queued only when at least one item produced a bitmap or a portrait
                // id. BeginInvoke moves it onto the UI thread.
                if (anyUi)
                {
                    this.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        RenderSocialList();
                        RefreshOwnAvatarUi();
                    }));
                }
            });
        }

        /// <summary>
        /// Loads the signed-in user's profile in the background. It stores the result in _myProfile
        /// and in _rosterAvatarCache, then refreshes the profile page.
        /// </summary>
        private void FetchOwnProfileAsync()
        {
            // This needs usable credentials and no fetch already running. The busy flag is set
            // here on the calling thread and cleared in the worker's finally block.
            if (!EnsureProfileCredentials() || _profileFetchBusy) return;
            _profileFetchBusy = true;
            // GetPrivateProfileIntA returns the default of 0 when the key or file is missing,
            // which leaves no preferred character.
            _preferredCharRefObjId = GetPrivateProfileIntA("Launcher", "PreferredCharRefObjId", 0, _iniPath);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    System.Collections.Specialized.NameValueCollection form = new System.Collections.Specialized.NameValueCollection();
                    form["action"] = "get";
                    form["username"] = _activeId;
                    form["password"] = _activePw;
                    string json = PostProfileApi(form);
                    System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var raw = ser.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
                    // Returning inside the try still runs the finally block, so the busy flag is
                    // cleared on a rejected reply too.
                    if (raw == null || !raw.ContainsKey("ok") || !Convert.ToBoolean(raw["ok"]))
                        return;
                    OwnProfileData p = new OwnProfileData
                    {
                        Jid = raw.ContainsKey("jid") ? Convert.ToInt32(raw["jid"]) : 0,
                        Username = raw.ContainsKey("username") ? Convert.ToString(raw["username"]) : _activeId,
                        Email = raw.ContainsKey("email") ? Convert.ToString(raw["email"]) : "",
                        Silk = raw.ContainsKey("silk") ? Convert.ToInt32(raw["silk"]) : 0,
                        AvatarUrl = raw.ContainsKey("avatarUrl") ? Convert.ToString(raw["avatarUrl"]) : ""
                    };
                    if (!string.IsNullOrEmpty(p.AvatarUrl))
                        p.CustomBitmap = DownloadAvatarBitmap(p.AvatarUrl);
                    // DeserializeObject turns JSON arrays into object[], so a chars value of any
                    // other shape yields a profile with no characters.
                    object charsObj = raw.ContainsKey("chars") ? raw["chars"] : null;
                    object[] arr = charsObj as object[];
                    if (arr != null)
                    {
                        foreach (object charEntry in arr)
                        {
                            System.Collections.Generic.Dictionary<string, object> charData = charEntry as System.Collections.Generic.Dictionary<string, object>;
                            if (charData == null) continue;
                            p.Chars.Add(new ProfileCharInfo
                            {
                                CharName = charData.ContainsKey("charName") ? Convert.ToString(charData["charName"]) : "",
                                RefObjId = charData.ContainsKey("refObjId") ? Convert.ToInt32(charData["refObjId"]) : 0,
                                Level = charData.ContainsKey("level") ? Convert.ToInt32(charData["level"]) : 0,
                                Guild = charData.ContainsKey("guild") ? Convert.ToString(charData["guild"]) : "",
                                Gold = charData.ContainsKey("gold") ? Convert.ToInt64(charData["gold"]) : 0
                            });
                        }
                    }

                    // _myProfile is set before the cache entries below, so GetOwnBestAvatar can
                    // use the custom bitmap as soon as it is assigned.
                    _myProfile = p;
                    lock (_avatarLock)
                    {
                        // A preferred id read from the ini file wins over the first character's
                        // id. Both give 0 when neither exists.
                        int preferred = _preferredCharRefObjId > 0 ? _preferredCharRefObjId : (p.Chars.Count > 0 ? p.Chars[0].RefObjId : 0);
                        RosterAvatarInfo self = new RosterAvatarInfo
                        {
                            Jid = p.Jid,
                            CharName = p.Chars.Count > 0 ? p.Chars[0].CharName : "",
                            RefObjId = preferred,
                            Level = p.Chars.Count > 0 ? p.Chars[0].Level : 0,
                            Guild = p.Chars.Count > 0 ? p.Chars[0].Guild : "",
                            AvatarUrl = p.AvatarUrl,
                            CustomBitmap = p.CustomBitmap,
                            FetchedUtc = DateTime.UtcNow
                        };
                        // The user's own entry is keyed by account id, and each character gets an
                        // entry keyed by CharName that shares the profile's custom bitmap.
                        // GetAvatarForPlayer can therefore find the user's avatar under either
                        // name. A repeated character name overwrites the earlier entry.
                        _rosterAvatarCache[_activeId] = self;
                        foreach (ProfileCharInfo ch in p.Chars)
                        {
                            _rosterAvatarCache[ch.CharName] = new RosterAvatarInfo
                            {
                                Jid = p.Jid,
                                CharName = ch.CharName,
                                RefObjId = ch.RefObjId,
                                Level = ch.Level,
                                Guild = ch.Guild,
                                AvatarUrl = p.AvatarUrl,
                                CustomBitmap = p.CustomBitmap,
                                FetchedUtc = DateTime.UtcNow
                            };
                        }
                    }

                    // The page refresh is queued on the UI thread because this code runs on a
                    // worker.
                    this.Dispatcher.BeginInvoke(new Action(RefreshProfilePageUi));
                }
                catch
                {
                }
                finally
                {
                    // This runs on every exit path, so a failed fetch never blocks later calls.
                    _profileFetchBusy = false;
                }
            });
        }
    }
}
