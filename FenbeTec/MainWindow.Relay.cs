/*
 * The relay jobs: the one-line request AskRelay, the friend state and presence texts, and the
 * chat. The chat speaks to the same relay in the same line style: "CHAT_SEND|from|to|text"
 * answers "CHAT_OK|id=N", and "CHAT_POLL|me|afterId" answers the lines after that id,
 * "MSG|id|from|to|time|text" each, ending with END. The friend state comes from "FRIENDS|me":
 * "USER|id|status|activity" per friend, "REQ_IN|id" and "REQ_OUT|id", then END.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace FenbeTec
{
    public sealed partial class MainWindow
    {
        /// <summary>One request line, one reply line: the same exchange as SendRelayCommand.</summary>
        private static string AskRelay(string line) { return SendRelayCommand(line); }

        /// <summary>A friend by the local list or by the relay's friend rows, ignoring case.</summary>
        private bool IsFriend(string userId)
        {
            if (_friends.Exists(x => string.Equals(x, userId, StringComparison.OrdinalIgnoreCase))) return true;
            lock (_friendLock) return _srvFriends.Exists(x => string.Equals(x.UserId, userId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The relay stores the Turkish status words the launcher sends with PRESENCE.</summary>
        private static string LocalizedPresence(string status, string activity)
        {
            string statusText = status == "Oyunda" ? L.T("Oyunda", "In game") : status == "Çevrimiçi" ? L.T("Çevrimiçi", "Online") : status;
            return string.IsNullOrEmpty(activity) ? statusText : statusText + " • " + activity;
        }

        /// <summary>
        /// Called on a worker thread: reads the friend rows and requests of me and swaps them into
        /// the shared lists under _friendLock. The callers redraw the list afterwards.
        /// </summary>
        private void RefreshFriendStateBackground(string me)
        {
            if (string.IsNullOrEmpty(me)) return;
            var friends = new List<PresenceRow>(); var incoming = new List<string>(); var outgoing = new List<string>();
            foreach (string line in ReadRelayList("FRIENDS|" + SanitizeRelayField(me)))
            {
                string[] parts = line.Split('|');
                if (parts[0] == "USER" && parts.Length >= 4) friends.Add(new PresenceRow { UserId = parts[1], Status = parts[2], Activity = parts[3] });
                else if (parts[0] == "REQ_IN" && parts.Length >= 2) incoming.Add(parts[1]);
                else if (parts[0] == "REQ_OUT" && parts.Length >= 2) outgoing.Add(parts[1]);
            }
            lock (_friendLock)
            {
                _srvFriends.Clear(); _srvFriends.AddRange(friends);
                _reqIn.Clear(); _reqIn.AddRange(incoming);
                _reqOut.Clear(); _reqOut.AddRange(outgoing);
            }
        }

        /// <summary>Shows the unread total on the rail and pill badges, hidden at zero.</summary>
        private void RefreshChatBadges()
        {
            int total = 0;
            foreach (int count in _chatUnread.Values) total += count;
            string txt = total > 99 ? "99+" : total.ToString();
            if (_chatRailBadge != null) _chatRailBadge.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_chatRailBadgeLbl != null) _chatRailBadgeLbl.Text = txt;
            if (_chatPillBadge != null) _chatPillBadge.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_chatPillBadgeLbl != null) _chatPillBadgeLbl.Text = txt;
        }

        private void StartChatPolling()
        {
            if (_chatTimer != null) return;
            _chatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _chatTimer.Tick += (s, e) => PollChat();
            _chatTimer.Start();
            PollChat();
        }

        private void StopChatPolling()
        {
            if (_chatTimer != null) { _chatTimer.Stop(); _chatTimer = null; }
        }

        /// <summary>
        /// Asks for the lines after _chatLastId on the thread pool. A new account starts over from
        /// id 0; the first answer (the history) is taken in without counting unread lines.
        /// </summary>
        private void PollChat()
        {
            if (_chatPollBusy) return;
            string me = _activeId ?? "";
            if (me.Length == 0) return;
            if (!string.Equals(me, _chatOwner, StringComparison.OrdinalIgnoreCase))
            {
                _chatOwner = me; _chatLastId = 0; _chatPrimed = false;
                _chatLines.Clear(); _chatUnread.Clear(); _chatDmConvs.Clear();
            }
            _chatPollBusy = true;
            int after = _chatLastId;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var got = new List<ChatLine>();
                try
                {
                    foreach (string line in ReadRelayList("CHAT_POLL|" + SanitizeRelayField(me) + "|" + after))
                    {
                        string[] parts = line.Split(new[] { '|' }, 6);
                        int id;
                        if (parts.Length == 6 && parts[0] == "MSG" && int.TryParse(parts[1], out id))
                            got.Add(new ChatLine { Id = id, From = parts[2], To = parts[3], Time = parts[4], Text = parts[5] });
                    }
                }
                catch { }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _chatPollBusy = false;
                    if (!string.Equals(me, _chatOwner, StringComparison.OrdinalIgnoreCase)) return;
                    foreach (var chatLine in got)
                    {
                        if (chatLine.Id <= _chatLastId) continue;
                        _chatLastId = chatLine.Id;
                        _chatLines.Add(chatLine);
                        string key = ConvKeyFor(chatLine, me);
                        if (!IsChannelKey(key) && !_chatDmConvs.Exists(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase))) _chatDmConvs.Add(key);
                        bool seen = _chatOpen && string.Equals(key, _chatActiveConv, StringComparison.OrdinalIgnoreCase);
                        if (_chatPrimed && !seen && !_chatBlocked.Contains(chatLine.From) && !string.Equals(chatLine.From, me, StringComparison.OrdinalIgnoreCase))
                        {
                            int unread; _chatUnread.TryGetValue(key, out unread); _chatUnread[key] = unread + 1;
                        }
                    }
                    _chatPrimed = true;
                    if (got.Count > 0) { RenderChatAll(); RefreshChatBadges(); }
                }));
            });
        }

        /// <summary>Shows the window on conv (a channel key or a player); null keeps the current one.</summary>
        private void OpenChatWindow(string conv)
        {
            if (_chatWin == null) return;
            if (!string.IsNullOrEmpty(conv)) _chatActiveConv = IsChannelKey(conv) ? conv.ToLowerInvariant() : conv;
            if (string.IsNullOrEmpty(_chatActiveConv)) _chatActiveConv = "*";
            if (!IsChannelKey(_chatActiveConv) && !_chatDmConvs.Exists(x => string.Equals(x, _chatActiveConv, StringComparison.OrdinalIgnoreCase))) _chatDmConvs.Add(_chatActiveConv);
            _chatUnread.Remove(_chatActiveConv);
            _chatOpen = true;
            _chatWin.Visibility = Visibility.Visible;
            if (_chatMinimized) ToggleChatMinimized();
            SaveChatState();
            ClampChatToLayer();
            RenderChatAll();
            RefreshChatBadges();
            if (_chatInput != null) _chatInput.Focus();
        }

        private void CloseChatWindow()
        {
            _chatOpen = false;
            if (_chatWin != null) _chatWin.Visibility = Visibility.Collapsed;
            SaveChatState();
        }

        /// <summary>
        /// Redraws the conversation list (General, Trade, LFG, then the open whispers with their
        /// unread counts) and the lines of the active conversation, skipping blocked senders.
        /// </summary>
        private void RenderChatAll()
        {
            if (_chatConvStack == null || _chatMsgsStack == null) return;
            if (string.IsNullOrEmpty(_chatActiveConv)) _chatActiveConv = "*";
            string me = _activeId ?? "";
            _chatConvStack.Children.Clear();
            var keys = new List<string> { "*", "#ticaret", "#lfg" };
            keys.AddRange(_chatDmConvs);
            foreach (string k in keys)
            {
                string key = k;
                int unread; _chatUnread.TryGetValue(key, out unread);
                var convBtn = MakeMiniIconBtn(ConvTitle(key) + (unread > 0 ? "  (" + unread + ")" : ""), ConvTitle(key), (s, e) => OpenChatWindow(key));
                convBtn.Width = double.NaN; convBtn.Height = 28; convBtn.Margin = new Thickness(0, 0, 0, 4); convBtn.HorizontalContentAlignment = HorizontalAlignment.Left; convBtn.Padding = new Thickness(8, 0, 4, 0);
                if (string.Equals(key, _chatActiveConv, StringComparison.OrdinalIgnoreCase)) convBtn.Background = BrushHex("#5A0D12");
                _chatConvStack.Children.Add(convBtn);
            }
            if (_chatTitleLbl != null) _chatTitleLbl.Text = ConvTitle(_chatActiveConv);
            _chatMsgsStack.Children.Clear();
            foreach (var chatLine in _chatLines)
            {
                if (!string.Equals(ConvKeyFor(chatLine, me), _chatActiveConv, StringComparison.OrdinalIgnoreCase) || _chatBlocked.Contains(chatLine.From)) continue;
                var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 1, 0, 1), Foreground = BrushHex("#E4E4E7") };
                tb.Inlines.Add(new Run("[" + chatLine.Time + "] ") { Foreground = BrushHex("#71717A") });
                tb.Inlines.Add(new Run(chatLine.From + ": ") { Foreground = BrushHex(string.Equals(chatLine.From, me, StringComparison.OrdinalIgnoreCase) ? "#38BDF8" : "#F1CC7E"), FontWeight = FontWeights.SemiBold });
                tb.Inlines.Add(new Run(chatLine.Text));
                _chatMsgsStack.Children.Add(tb);
            }
            if (_chatScroll != null) _chatScroll.ScrollToEnd();
        }

        /// <summary>
        /// Sends the input to the active conversation, or "/w name text" as a whisper to name, then
        /// polls so the line comes back with its id.
        /// </summary>
        private void SendChatFromInput()
        {
            if (_chatInput == null) return;
            string text = (_chatInput.Text ?? "").Trim(), me = _activeId ?? "";
            if (text.Length == 0 || me.Length == 0) return;
            string to = string.IsNullOrEmpty(_chatActiveConv) ? "*" : _chatActiveConv;
            if (text.StartsWith("/w ", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = text.Substring(3).Trim().Split(new[] { ' ' }, 2);
                if (parts.Length < 2 || parts[1].Trim().Length == 0) return;
                to = parts[0]; text = parts[1].Trim();
                OpenChatWindow(to);
            }
            _chatInput.Text = "";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string resp = AskRelay("CHAT_SEND|" + SanitizeRelayField(me) + "|" + SanitizeRelayField(to) + "|" + SanitizeRelayField(text));
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (resp == null || !resp.StartsWith("CHAT_OK")) ShowToast(L.T("Mesaj gönderilemedi.", "Message not sent."));
                    else PollChat();
                }));
            });
        }
    }
}
