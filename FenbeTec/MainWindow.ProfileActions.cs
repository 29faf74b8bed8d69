/*
 * Runs the account profile page. RefreshProfilePageUi rebuilds the labels and one clickable card
 * per character from _myProfile, and the avatar actions finish by changing shared state and
 * calling it again. Each server action first checks credentials. It then posts a
 * NameValueCollection through PostProfileApi on a thread-pool thread and reads an "ok" flag from
 * the JSON reply. The result comes back through Dispatcher.BeginInvoke, so profile objects and
 * controls are updated on the UI thread. The avatar handlers also change _rosterAvatarCache, and
 * the upload changes _urlBitmapCache, always under _avatarLock. After that, RenderSocialList
 * redraws the social list with the new picture.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace FenbeTec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the whole profile page from _myProfile. The avatar is refreshed first, so it
        /// updates even when the page controls below have not been created yet.
        /// </summary>
        private void RefreshProfilePageUi()
        {
            RefreshOwnAvatarUi();
            // _profUserLbl stands in for the page's controls as a group: if it is null, the page
            // is not built and nothing else is touched.
            if (_profUserLbl == null) return;

            OwnProfileData data = _myProfile;
            // Without loaded profile data, the name falls back to the active login id. If that is
            // null too, a generic player label is used.
            _profUserLbl.Text = data != null ? data.Username : (_activeId ?? L.T("Oyuncu", "Player"));

            if (data != null)
            {
                _profSilkLbl.Text = "Silk: " + data.Silk;
                _profEmailLbl.Text = string.IsNullOrEmpty(data.Email) ? L.T("E-posta kayıtlı değil", "No e-mail registered") : data.Email;

                if (data.Chars.Count > 0)
                {
                    // The first character in the list is treated as the main one for the summary
                    // labels. Those labels are null-checked because they may live on other views.
                    ProfileCharInfo firstChar = data.Chars[0];
                    _profMetaLbl.Text = firstChar.CharName + " • Lv." + firstChar.Level + (string.IsNullOrEmpty(firstChar.Guild) ? "" : " • Guild: " + firstChar.Guild);
                    if (_profileCharLbl != null) _profileCharLbl.Text = firstChar.CharName + " • Lv." + firstChar.Level + " • Silk: " + data.Silk;
                    if (_popCharInfoLbl != null) _popCharInfoLbl.Text = firstChar.CharName + " (Lv." + firstChar.Level + ") • Silk: " + data.Silk;
                }
                else
                {
                    _profMetaLbl.Text = L.T("110 Cap • Karakter oluşturulduğunda modelin burada görünür", "110 Cap • Your model appears once a character is created");
                }

                if (_profCharsWrap != null)
                {
                    // The wrap is cleared so repeated refreshes replace the cards instead of
                    // adding to them.
                    _profCharsWrap.Children.Clear();
                    if (data.Chars.Count == 0)
                    {
                        _profCharsWrap.Children.Add(new TextBlock
                        {
                            Text = L.T("Henüz karakter bulunamadı.", "No characters found yet."),
                            Foreground = BrushHex("#9CA3AF"),
                            FontSize = 11.5
                        });
                        // This return ends the whole method, which is only safe because the card
                        // list is the last thing built.
                        return;
                    }

                    // A stored preference greater than zero wins; otherwise the first character is
                    // the default. For example, with no preference and characters whose RefObjIds
                    // are 1907 and 1910, the 1907 card is highlighted.
                    int prefId = _preferredCharRefObjId > 0 ? _preferredCharRefObjId : data.Chars[0].RefObjId;
                    foreach (ProfileCharInfo charInfo in data.Chars)
                    {
                        // A separate local per iteration, so each card's click handler keeps its
                        // own character.
                        ProfileCharInfo capChar = charInfo; // closure capture
                        // No card is highlighted while a custom picture is loaded, because the
                        // character portrait is then not what the player shows.
                        bool selected = data.CustomBitmap == null && charInfo.RefObjId == prefId;
                        
                        // Create a selectable card Border
                        Border charCard = new Border
                        {
                            Width = 176,
                            Margin = new Thickness(0, 0, 8, 8),
                            Padding = new Thickness(8),
                            CornerRadius = new CornerRadius(8),
                            Background = new SolidColorBrush(Color.FromArgb(225, selected ? (byte)38 : (byte)20, selected ? (byte)22 : (byte)17, selected ? (byte)24 : (byte)20)),
                            BorderBrush = BrushHex(selected ? "#F1CC7E" : "#3E2F22"),
                            BorderThickness = new Thickness(selected ? 1.5 : 1),
                            Cursor = Cursors.Hand,
                            ToolTip = L.T("Bu karakterin modelini profil fotoğrafın yap", "Use this character's model as your profile picture")
                        };

                        StackPanel cardStack = new StackPanel { Orientation = Orientation.Horizontal };
                        Border imgHolder = new Border
                        {
                            Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
                            BorderBrush = BrushHex("#B8893B"), BorderThickness = new Thickness(1.2),
                            Background = BrushHex("#111319"), Margin = new Thickness(0, 0, 9, 0)
                        };
                        // The portrait is looked up by RefObjId. BuildCircularAvatarContent is
                        // also given the name, so it has something to draw when no portrait image
                        // is found.
                        ImageSource portrait = GetCharacterPortrait(charInfo.RefObjId);
                        imgHolder.Child = BuildCircularAvatarContent(portrait, 40, charInfo.CharName, 14, "#F4D078");
                        cardStack.Children.Add(imgHolder);

                        StackPanel textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                        textPanel.Children.Add(new TextBlock
                        {
                            Text = charInfo.CharName,
                            Foreground = Brushes.White,
                            FontSize = 12.5,
                            FontWeight = FontWeights.Bold,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            MaxWidth = 104
                        });
                        textPanel.Children.Add(new TextBlock
                        {
                            Text = "Lv." + charInfo.Level + (string.IsNullOrEmpty(charInfo.Guild) ? "" : " • " + charInfo.Guild),
                            Foreground = BrushHex("#E2B76B"),
                            FontSize = 10.5,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            MaxWidth = 104
                        });
                        cardStack.Children.Add(textPanel);
                        charCard.Child = cardStack;

                        // Clicking a card makes that character's model the profile picture. The
                        // preference is saved first; see SelectPreferredCharacterPortrait.
                        charCard.MouseLeftButtonUp += (s, e) =>
                        {
                            SelectPreferredCharacterPortrait(capChar.RefObjId, capChar.CharName);
                        };

                        _profCharsWrap.Children.Add(charCard);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the chosen character as the portrait source. If a custom avatar URL is set, a
        /// server reset is started instead of a local update.
        /// </summary>
        private void SelectPreferredCharacterPortrait(int refObjId, string charName)
        {
            _preferredCharRefObjId = refObjId;
            // The choice is written to the launcher ini so it survives a restart. Write errors are
            // ignored, so the choice still applies for this session.
            try { WritePrivateProfileStringA("Launcher", "PreferredCharRefObjId", refObjId.ToString(), _iniPath); } catch { }
            
            // A non-empty AvatarUrl means the server holds a custom picture. That picture has to
            // be reset first; the reset's success handler then applies _preferredCharRefObjId to
            // the active account's cache entry and refreshes the page.
            if (_myProfile != null && !string.IsNullOrEmpty(_myProfile.AvatarUrl))
            {
                // Automatically trigger avatar reset on the server when choosing an alternative character portrait while custom avatar is active
                ResetCustomAvatar(charName);
                return;
            }
            
            // The roster cache is shared with the avatar code, so the entry's RefObjId is changed
            // under the same lock.
            lock (_avatarLock)
            {
                if (!string.IsNullOrEmpty(_activeId) && _rosterAvatarCache.ContainsKey(_activeId))
                    _rosterAvatarCache[_activeId].RefObjId = refObjId;
            }
            RefreshProfilePageUi();
            RenderSocialList();
            ShowToast(L.T("Profil görseli " + charName + " karakter modeline ayarlandı.", "Profile image set to character model " + charName + "."));
        }

        /// <summary>
        /// Lets the player pick an image file, crops it to a centered square and scales it to
        /// 160×160 PNG. It then uploads the image as base64 and, on success, shows the local copy
        /// everywhere the account's avatar appears.
        /// </summary>
        private void PickAndUploadCustomAvatar()
        {
            if (!EnsureProfileCredentials())
            {
                ShowToast(L.T("Avatar yüklemek için lütfen hesabınızla giriş yapın.", "Please sign in with your account to upload an avatar."));
                return;
            }

            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = L.T("Özel Profil Fotoğrafı Seç", "Choose Custom Profile Picture"),
                Filter = L.T("Görsel Dosyaları (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp")
            };

            bool? result;
            // If showing the dialog with this window as owner throws, the dialog is shown again
            // without an owner.
            try { result = dialog.ShowDialog(this); } catch { result = dialog.ShowDialog(); }
            if (result != true) return;

            byte[] pngBytes;
            try
            {
                using (var fs = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var src = System.Drawing.Image.FromStream(fs))
                {
                    // Center-square crop. For an 800×600 image, size is 600, sx is (800−600)/2 =
                    // 100 and sy is 0, so the middle 600×600 block is scaled down to 160×160.
                    int size = Math.Min(src.Width, src.Height);
                    int sx = (src.Width - size) / 2;
                    int sy = (src.Height - size) / 2;
                    // The size is always 160×160 no matter what the source size is, so small
                    // images are scaled up.
                    using (var canvas = new System.Drawing.Bitmap(160, 160))
                    using (var g = System.Drawing.Graphics.FromImage(canvas))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(src, new System.Drawing.Rectangle(0, 0, 160, 160), new System.Drawing.Rectangle(sx, sy, size, size), System.Drawing.GraphicsUnit.Pixel);
                        
                        using (var ms = new MemoryStream())
                        {
                            canvas.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            pngBytes = ms.ToArray();
                        }
                    }
                }
            }
            catch
            {
                ShowToast(L.T("Seçilen görsel okunamadı.", "Could not read the selected image."));
                return;
            }

            // Encoded on the UI thread. The raw pngBytes are kept because the worker builds the
            // displayed bitmap from them rather than downloading the uploaded image.
            string b64 = Convert.ToBase64String(pngBytes);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                string err = null;
                string url = "";
                try
                {
                    NameValueCollection form = new NameValueCollection();
                    form["action"] = "upload_avatar";
                    // The credentials are read from the fields when the worker runs, not when the
                    // button was clicked.
                    form["username"] = _activeId;
                    form["password"] = _activePw;
                    form["image_b64"] = b64;
                    string resp = PostProfileApi(form);
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    Dictionary<string, object> reply = ser.DeserializeObject(resp) as Dictionary<string, object>;
                    // Only a reply that is a JSON object with a true "ok" counts as success. Any
                    // other reply uses the server's "error" text or a generic message.
                    if (reply != null && reply.ContainsKey("ok") && Convert.ToBoolean(reply["ok"]))
                    {
                        // A reply that succeeds but has no avatarUrl leaves url empty. The bitmap
                        // is still applied below but is not stored in the URL cache.
                        url = reply.ContainsKey("avatarUrl") ? Convert.ToString(reply["avatarUrl"]) : "";
                    }
                    else
                    {
                        err = reply != null && reply.ContainsKey("error") ? Convert.ToString(reply["error"]) : L.T("Avatar yüklenemedi.", "Avatar upload failed.");
                    }
                }
                catch (WebException ex)
                {
                    // A WebException that carries an HTTP response is shown with its numeric
                    // status code, for example 500. Without a response it is treated as a
                    // connection failure.
                    HttpWebResponse httpResp = ex.Response as HttpWebResponse;
                    err = httpResp != null ? L.T("Sunucu hatası (" + (int)httpResp.StatusCode + ").", "Server error (" + (int)httpResp.StatusCode + ").") : L.T("Sunucuya bağlanılamadı.", "Could not reach server.");
                }
                catch (Exception ex)
                {
                    err = L.T("Avatar hatası: ", "Avatar error: ") + ex.Message;
                }

                System.Windows.Media.Imaging.BitmapSource bmp = null;
                // The bitmap is only built when there is no error, so a failed upload never
                // changes any cached picture.
                if (err == null)
                {
                    using (MemoryStream ms = new MemoryStream(pngBytes))
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.BeginInit();
                        bi.StreamSource = ms;
                        // OnLoad decodes the whole image during EndInit, so the MemoryStream can
                        // be disposed when the using block ends.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        // Freezing lets a bitmap made on this pool thread be used later by the UI
                        // thread.
                        bi.Freeze();
                        bmp = bi;
                    }

                    if (!string.IsNullOrEmpty(url))
                    {
                        lock (_avatarLock)
                        {
                            // Stored under the returned URL, so later lookups of that URL get the
                            // local bitmap.
                            _urlBitmapCache[url] = bmp;
                        }
                    }
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Errors are reported only as a toast, and the profile and caches stay
                    // unchanged.
                    if (err != null)
                    {
                        ShowToast(err);
                        return;
                    }

                    if (_myProfile != null)
                    {
                        _myProfile.AvatarUrl = url;
                        _myProfile.CustomBitmap = bmp;
                    }

                    lock (_avatarLock)
                    {
                        // The picture is copied to the active login's cache entry and to each
                        // entry keyed by one of this account's character names. Together these
                        // cover the keys the social list can use for this player.
                        if (!string.IsNullOrEmpty(_activeId) && _rosterAvatarCache.ContainsKey(_activeId))
                        {
                            _rosterAvatarCache[_activeId].AvatarUrl = url;
                            _rosterAvatarCache[_activeId].CustomBitmap = bmp;
                        }
                        if (_myProfile != null)
                        {
                            foreach (ProfileCharInfo pc in _myProfile.Chars)
                            {
                                if (_rosterAvatarCache.ContainsKey(pc.CharName))
                                {
                                    _rosterAvatarCache[pc.CharName].AvatarUrl = url;
                                    _rosterAvatarCache[pc.CharName].CustomBitmap = bmp;
                                }
                            }
                        }
                    }

                    // The page refresh happens after CustomBitmap is set, so no character card is
                    // drawn as selected.
                    RefreshProfilePageUi();
                    RenderSocialList();
                    ShowToast(L.T("Özel profil fotoğrafın güncellendi!", "Your custom profile picture has been updated!"));
                }));
            });
        }

        /// <summary>
        /// Asks the server to drop the custom avatar. On success it clears the URL and bitmap
        /// locally, and the character portrait is shown again. chosenCharName only changes the
        /// wording of the success toast.
        /// </summary>
        private void ResetCustomAvatar(string chosenCharName = null)
        {
            if (!EnsureProfileCredentials())
            {
                ShowToast(L.T("Bu işlem için lütfen hesabınızla giriş yapın.", "Please sign in with your account first."));
                return;
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool ok = false;
                try
                {
                    NameValueCollection form = new NameValueCollection();
                    form["action"] = "reset_avatar";
                    form["username"] = _activeId;
                    form["password"] = _activePw;
                    string resp = PostProfileApi(form);
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    Dictionary<string, object> reply = ser.DeserializeObject(resp) as Dictionary<string, object>;
                    // Any exception, bad JSON or false "ok" leaves ok false, and the player only
                    // sees a generic failure toast.
                    ok = reply != null && reply.ContainsKey("ok") && Convert.ToBoolean(reply["ok"]);
                }
                catch { }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!ok)
                    {
                        ShowToast(L.T("Avatar sıfırlanamadı.", "Could not reset avatar."));
                        return;
                    }

                    if (_myProfile != null)
                    {
                        _myProfile.AvatarUrl = "";
                        _myProfile.CustomBitmap = null;
                    }

                    lock (_avatarLock)
                    {
                        // Entries are matched either by the login id, ignoring case, or by the
                        // profile's Jid. That catches cache keys other than the login id that
                        // still belong to this player.
                        foreach (var kvp in _rosterAvatarCache)
                        {
                            if (string.Equals(kvp.Key, _activeId, StringComparison.OrdinalIgnoreCase) ||
                                (_myProfile != null && kvp.Value.Jid == _myProfile.Jid))
                            {
                                kvp.Value.AvatarUrl = "";
                                kvp.Value.CustomBitmap = null;
                                
                                // If the user selected a specific character model as their new default avatar when resetting:
                                if (_preferredCharRefObjId > 0 && string.Equals(kvp.Key, _activeId, StringComparison.OrdinalIgnoreCase))
                                {
                                    kvp.Value.RefObjId = _preferredCharRefObjId;
                                }
                            }
                        }
                    }

                    RefreshProfilePageUi();
                    RenderSocialList();
                    ShowToast(string.IsNullOrEmpty(chosenCharName) ? L.T("Karakter modelin profil fotoğrafı olarak ayarlandı.", "Character model set as your profile picture.") : L.T("Profil görseli " + chosenCharName + " karakter modeline ayarlandı.", "Profile image set to character model " + chosenCharName + "."));
                }));
            });
        }

        /// <summary>
        /// Checks the three password boxes locally, then sends a change_password request. On
        /// success it updates the stored password in memory and in the saved account list.
        /// </summary>
        private void ChangeAccountPasswordAsync()
        {
            // Does nothing if any password box or the status label is not built yet. The checks
            // below need all four.
            if (_profOldPw == null || _profNewPw == null || _profNewPw2 == null || _profPwStatusLbl == null) return;
            
            // The values are read here on the UI thread, because PasswordBox cannot be read from
            // the worker thread.
            string oldPw = _profOldPw.Password ?? "", newPw = _profNewPw.Password ?? "", newPw2 = _profNewPw2.Password ?? "";
            // This helper sets controls, so it is only called on the UI thread: directly here, or
            // through the dispatcher after the request.
            Action<string, string> setStatus = (string msg, string hex) =>
            {
                _profPwStatusLbl.Text = msg;
                _profPwStatusLbl.Foreground = BrushHex(hex);
                _profPwStatusLbl.Visibility = Visibility.Visible;
            };

            if (string.IsNullOrEmpty(oldPw) || string.IsNullOrEmpty(newPw)) { setStatus(L.T("Lütfen mevcut şifreyi ve yeni şifreyi girin.", "Please enter your current and new password."), "#FB7185"); return; }
            // Rejects new passwords shorter than 4 or longer than 32 characters, and any
            // containing '|'. For example, "abc" fails and "abcd" passes.
            if (newPw.Length < 4 || newPw.Length > 32 || newPw.IndexOf('|') >= 0) { setStatus(L.T("Yeni şifre 4 ile 32 karakter arasında olmalıdır.", "New password must be 4 to 32 characters long."), "#FB7185"); return; }
            if (newPw != newPw2) { setStatus(L.T("Yeni şifreler birbiriyle eşleşmiyor.", "New passwords do not match."), "#FB7185"); return; }
            // This check only runs after the confirmation matched, so it compares the confirmed
            // new password with the old one.
            if (newPw == oldPw) { setStatus(L.T("Yeni şifre mevcut şifreyle aynı olamaz.", "New password cannot match the current one."), "#FB7185"); return; }

            setStatus(L.T("Şifre güncelleniyor...", "Updating password..."), "#E2B76B");

            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool ok = false;
                // This default stays when the request throws or the reply is not a JSON object, so
                // those cases show "server did not respond".
                string msg = L.T("Sunucu yanıt vermedi.", "Server did not respond.");
                try
                {
                    NameValueCollection form = new NameValueCollection();
                    form["action"] = "change_password";
                    form["username"] = _activeId;
                    // Unlike the avatar calls, this request sends the typed current password as
                    // old_password, not the stored _activePw.
                    form["old_password"] = oldPw;
                    form["new_password"] = newPw;
                    string resp = PostProfileApi(form);
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    Dictionary<string, object> reply = ser.DeserializeObject(resp) as Dictionary<string, object>;
                    if (reply != null)
                    {
                        ok = reply.ContainsKey("ok") && Convert.ToBoolean(reply["ok"]);
                        if (ok)
                            msg = reply.ContainsKey("message") ? Convert.ToString(reply["message"]) : L.T("Şifreniz başarıyla güncellendi.", "Your password has been updated.");
                        else
                            msg = reply.ContainsKey("error") ? Convert.ToString(reply["error"]) : L.T("Şifre değiştirilemedi.", "Could not update password.");
                    }
                }
                catch { }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!ok)
                    {
                        setStatus(msg, "#FB7185");
                        return;
                    }

                    // The in-memory password is updated before the session and account list are
                    // saved, so both saves write the new value.
                    _activePw = newPw;
                    foreach (SavedAccount sa in _accounts)
                    {
                        // Every saved account with the same id, ignoring case, gets the new
                        // password, so later logins from the saved list keep working.
                        if (string.Equals(sa.Id, _activeId, StringComparison.OrdinalIgnoreCase))
                        {
                            sa.Pw = newPw;
                        }
                    }
                    SaveActiveSession(_persistOnExit, false);
                    SaveAccountsList();

                    // The boxes are cleared only on success; after a failure the typed values stay
                    // so the player can correct them.
                    _profOldPw.Password = "";
                    _profNewPw.Password = "";
                    _profNewPw2.Password = "";
                    setStatus("✔ " + msg, "#4ADE80");
                    ShowToast(msg);
                }));
            });
        }
    }
}
