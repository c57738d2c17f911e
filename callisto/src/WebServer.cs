/*
 * Runs the browser-client side of the chat server from a periodic tick. DoTasks walks the shared
 * web user pool: it pumps each socket, completes the protocol handshake, enforces timeouts and
 * feeds each queued "IDENT:args" message to Evaluate. Evaluate routes login, public text, emotes,
 * commands and pings to the Process methods. Those methods broadcast to native and web users and
 * to a linked server, and raise ServerEvents hooks. Every so often the tick also posts the room
 * details to a channel list on a background thread.
 */
using System;
using System.Threading;
using System.Linq;
using System.Text;
using System.Net;
using callisto;

namespace callisto
{
    /// <summary>
    /// Holds a parsed command: its text, an optional target user and the remaining argument string.
    /// </summary>
    internal class CommandObject
    {
        public string cmdText = string.Empty;
        public ICallisto.IUser tUser = null;
        public string args = string.Empty;
    }

    /// <summary>
    /// Only DoTasks reads last_push, and it is also the only method that changes it after
    /// construction. Timeouts compare against the per-user Time field using the same units as the
    /// time passed in.
    /// </summary>
    internal class WebServer
    {
        /// <summary>
        /// Time of the last channel list post; throttles ChannelLister to one post per 1200 time
        /// units.
        /// </summary>
        private uint last_push;

        /// <summary>
        /// Back-dating by 1000 makes the first post come 200 units after construction, e.g. built
        /// at 5000 gives last_push 4000 and the first post when time exceeds 5200.
        /// </summary>
        public WebServer(uint time)
        { last_push = time - 1000; }

        public void DoTasks(uint time)
        {
            // When browser clients are disabled, nothing below runs: no listing, no socket pumping
            // and no timeouts.
            if (!Settings.allow_silverlight) return;
            if (time > last_push + 1200)
            { 
                last_push = time;
                ChannelLister();
            }

            foreach (var userobj in WebPool.Pool)
            {
                // Free pool slots are skipped.
                if (!userobj.InUse) continue;
                userobj.Send();
                userobj.Receive();

                if (!userobj.ProtoConnected)
                {
                    // A handshake reply is sent only once LoadProtocol reports a complete request;
                    // until then the user waits here each tick.
                    if (userobj.LoadProtocol())
                    {
                        var req = new Html5RequestEventArgs()
                        {   Key = userobj.Key,
                            Host = userobj.Host,
                            Key1 = userobj.Key1,
                            Key2 = userobj.Key2,
                            KeyData = userobj.KeyData,
                            OldProto = userobj.OldProto,
                            Origin = userobj.Origin,
                            Time = time
                        };

                        // If building the reply throws, the user is marked Expired, so the check
                        // below disconnects it on this same tick.
                        try
                        {
                            var packet = WebPackets.Html5HandshakeReplyPacket(req);
                            userobj.QueuePacket(packet);
                            userobj.ProtoConnected = true;
                            userobj.Time = time;
                            // Skips the timeout check so the freshly connected user isn't dropped
                            // before it can log in.
                            continue;
                        }
                        catch { userobj.Expired = true; }
                    }
                    
                    // An unfinished handshake gets 10 time units before the connection is dropped.
                    if (userobj.Expired || userobj.Time + 10 < time) userobj.Disconnect();
                }
                else
                {
                    // sign in expire
                    if (!userobj.LoggedIn)
                        if (userobj.Expired || userobj.Time + 15 < time)
                        { userobj.Disconnect(); continue; }

                    string msg;
                    // Drains every queued message but stops once the user expires, for example
                    // after a Disconnect inside a handler.
                    while ((msg = userobj.NextMessage) != null && !userobj.Expired)
                    {
                        // Splits at the first colon only, so "PUBLIC:a:b" gives ident "PUBLIC" and
                        // args "a:b"; a message with no colon ends the connection.
                        var index = msg.IndexOf(":");
                        if (index == -1)
                        { userobj.Disconnect(); break; }

                        var ident = msg.Substring(0, index);
                        var args = msg.Substring(index + 1);
                     
                        // Any exception from a handler, including the deliberate ones in Evaluate,
                        // disconnects the user.
                        try { Evaluate(userobj, ident, args, time); }
                        catch { userobj.Disconnect(); break; }
                    }

                    // Logged-in users must send something that resets Time, such as PING, within
                    // 120 units; an overflowed buffer also disconnects.
                    if (userobj.Expired || userobj.Time + 120 < time || userobj.HasOverflowed)
                    {
                        // A user who expires within 5 units of joining after sending text is
                        // treated as a spambot and banned, if that setting is on.
                        if (userobj.Expired && userobj.session_text_received && time <= userobj.session_start_time + 5
                            && Settings.ban_spambots) BanManager.AddBan(userobj);
                        userobj.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Disconnects every in-use web user.
        /// </summary>
        public void Stop()
        {
            foreach (WebUser userobj in WebPool.Pool)
                if (userobj.InUse) userobj.Disconnect();
        }

        /// <summary>
        /// Runs the post on its own thread so a slow or failing HTTP request never blocks the tick.
        /// </summary>
        private void ChannelLister()
        {
            var thread = new Thread(
                () => { try {
                var sb = new StringBuilder();
                // Builds a form-urlencoded body; name and topic are escaped because they are free
                // text.
                sb.Append("local=" + Settings.ib0t_loc);
                sb.Append("&port=" + Settings.ServerPort);
                sb.Append("&name=" + Uri.EscapeDataString(Settings.ServerName));
                sb.Append("&topic=" + Uri.EscapeDataString(Settings.ServerTopic));

                var postBytes = Encoding.UTF8.GetBytes(sb.ToString());
                sb.Clear();

                var req = WebRequest.Create("http://chatrooms.example/ibot.aspx");
                req.Method = "POST";
                req.ContentLength = postBytes.Length;
                req.ContentType = "application/x-www-form-urlencoded";

                using (var requestStream = req.GetRequestStream())
                { requestStream.Write(postBytes, 0, postBytes.Length); }

                // The response body is unused and is closed only to release the connection; any
                // failure in this thread is swallowed.
                var response = req.GetResponse();
                response.Close();
                }
                catch { }});
            thread.Start();
        }

        /// <summary>
        /// Enforces the session order: LOGIN is accepted only before login and every other ident
        /// only after. Unknown idents throw, which makes DoTasks disconnect.
        /// </summary>
        private void Evaluate(WebUser userobj, string ident, string args, uint time)
        {
            if (!userobj.LoggedIn && ident != "LOGIN") throw new Exception();
            if (userobj.LoggedIn && ident == "LOGIN") throw new Exception();

            switch (ident)
            {
                case "LOGIN":
                    ProcessLogin(userobj, args, time); break;
                case "PUBLIC":
                    ProcessText(userobj, args, time); break;
                case "EMOTE":
                    ProcessEmote(userobj, args, time); break;
                case "COMMAND":
                    ProcessCommand(userobj, args, time); break;
                case "PING":
                    // PING only refreshes Time, which keeps the 120-unit idle check from firing.
                    userobj.Time = time; break;
                default:
                    throw new Exception();
            }
        }

        /// <summary>
        /// Rejection checks run in a fixed order: proxy (banned), more than 4 clients, join flood,
        /// then name clash. Only a clash that resolves to a ghost lets the login go on.
        /// </summary>
        private void ProcessLogin(WebUser userobj, string args, uint time)
        {
            userobj.PopulateCredentials(args);
            userobj.Time = time;

            UserObject user = null;
            WebUser web = null;

            if (Proxies.IsProxy(userobj))
            {
                ServerEvents.OnRejected(userobj, ICallisto.NativeRejectionType.Banned);
                userobj.Ban();
            }
            else if (UserRecordManager.IsMaxClientsExcess(userobj, 4))
            {
                ServerEvents.OnRejected(userobj, ICallisto.NativeRejectionType.MaxClientsExcess);
                userobj.Disconnect();
            }
            else if (UserRecordManager.IsJoinFlooding(userobj))
            {
                ServerEvents.OnRejected(userobj, ICallisto.NativeRejectionType.JoinFlooding);
                userobj.Disconnect();
            }
            else
            {
                if (UserPool.NameExists(userobj))
                {
                    // A same-name user found by FindGhost is taken to be a stale session of this
                    // client. It is dropped so the new connection can take over, and it is kept in
                    // user or web for the later checks.
                    user = UserPool.FindGhost(userobj);
                    if (user != null)
                        { user.Disconnect(true); }
                    else
                    {
                        web = WebPool.FindGhost(userobj);
                        if (web != null)
                            { if (web != null) web.Disconnect(true); }
                        else
                        {
                            // A true name clash with no ghost rejects the newcomer and stops here.
                            ServerEvents.OnRejected(userobj, ICallisto.NativeRejectionType.NameExists);
                            userobj.Disconnect();
                            return;
                        }
                    }
                }

                // The record is added before the ban check, so banned attempts are still counted
                // toward client and flood limits.
                UserRecordManager.AddRecord(userobj);

                if (BanManager.IsBanned(userobj))
                {
                    ServerEvents.OnRejected(userobj, ICallisto.NativeRejectionType.Banned);
                    // A replaced ghost has already been disconnected, so its part must be shown
                    // when the new session is rejected.
                    if (user != null) user.ShowUserParting();
                    if (web != null) web.ShowUserParting();
                    userobj.Disconnect();
                }
                else
                {
                    if (!ServerEvents.OnJoinCheck(userobj))
                    {
                        ServerEvents.OnRejected(userobj, ICallisto.NativeRejectionType.DelegateRejected);
                        CallistoPluginStats.rejection_count++;
                        if (user != null) user.ShowUserParting();
                        if (web != null) web.ShowUserParting();
                        userobj.Disconnect();
                    }
                    else
                    {
                        // When a ghost was replaced, the other users already see this name, so the
                        // join broadcast is skipped and the client is tagged instead.
                        bool ghost = user != null || web != null;

                        if (!ghost)
                        {
                            CallistoPluginStats.join_count++;
                            if (UserPool.UserCount > CallistoPluginStats.peak_user_count)
                                CallistoPluginStats.peak_user_count = UserPool.UserCount;

                            var linked = (CallistoServer.Linker.IsLinking) ?
                                CallistoServer.Linker.linked_users.Find(u => u.name == userobj.Name) : null;

                            // If a linked server already shows this name in room 0, that entry is
                            // hidden and the user is announced as an update rather than a fresh
                            // join.
                            if (linked != null && userobj.Vroom == 0)
                            {
                                linked.visible = false;
                                UserPool.BroadcastToVroom(userobj.Vroom, WebPackets.AresUpdateUser(userobj));
                                WebPool.BroadcastAresUpdate(userobj);
                            }
                            else
                            {
                                UserPool.BroadcastToVroom(userobj.Vroom, WebPackets.AresJoin(userobj));
                                WebPool.BroadcastAresJoin(userobj);
                            }
                        }
                        else userobj.AddClientTag("CALLISTO_GHOST");

                        UserPool.BroadcastToVroom(userobj.Vroom, WebPackets.AresAvatar(userobj));
                        UserPool.BroadcastToVroom(userobj.Vroom, WebPackets.AresPersonalMessage(userobj));

                        // Set before the welcome packets and OnJoin so handlers see a logged-in
                        // user.
                        userobj.LoggedIn = true;

                        userobj.QueuePacket(WebPackets.AckTo(userobj, userobj.Name));
                        userobj.QueuePacket(WebPackets.TopicFirstTo(userobj, Settings.ServerTopic));
                        WebPool.SendUserlistToUser(userobj);
                        WebPool.SendFontsToUser(userobj);
                        // The URL is sent only when both parts are non-empty.
                        if (!string.IsNullOrEmpty(Settings.Url[0]) && !string.IsNullOrEmpty(Settings.Url[1]))
                            userobj.QueuePacket(WebPackets.UrlTo(userobj, Settings.Url[0], Settings.Url[1]));

                        ServerEvents.OnJoin(userobj);

                        // With spambot banning on, untrusted clients must answer a captcha before
                        // their text is shown; otherwise they are cleared at once.
                        if (Settings.ban_spambots)
                        {
                            if (!Captcha.IsTrusted(userobj.raw_guid))
                            {
                                ServerEvents.OnCaptcha(userobj, ICallisto.CaptchaState.Tested);
                                var captcha = Captcha.Create(userobj);
                                foreach (byte[] packet in captcha.packets)
                                    userobj.QueuePacket(packet);
                                userobj.captcha_answer = captcha.answer;
                            }
                            else userobj.has_captched = true;
                        }
                        else userobj.has_captched = true;

                        if (!ghost)
                            if (CallistoServer.Linker.IsLinking && userobj.Vroom == 0)
                                CallistoServer.Linker.SendPacket(WebPackets.AresJoin(userobj, true));

                        // Start point for the 5-unit spambot window checked in DoTasks.
                        userobj.session_start_time = time;
                    }
                }
            }
        }

        private void ProcessText(WebUser userobj, string args, uint time)
        {
            string text = args;
            // Flooding only ends the connection when the OnFlood handler returns true; otherwise
            // the message carries on.
            if (userobj.IsFlooding(text, time))
            {
                if (ServerEvents.OnFlood(userobj, ICallisto.ProtoMessage.Public))
                { userobj.Disconnect(); return; }
            }

            // Text over 200 characters disconnects rather than being cut short.
            if (text.Length > 200)
            { userobj.Disconnect(); return; }

            if (!userobj.has_captched)
            {
                // While the captcha is pending, each message is taken as an answer. It is echoed
                // only to the sender with colors stripped and matched as an integer; a correct
                // answer trusts the client's guid.
                string chk = args;
                chk = Helpers.StripColors(chk); chk = chk.Trim();
                if (chk.Length > 0)
                {
                    userobj.QueuePacket(WebPackets.PublicTo(userobj, userobj.name, chk));
                    int ans;
                    if (Int32.TryParse(chk, out ans))
                        if (userobj.captcha_answer == ans)
                        {
                            userobj.has_captched = true;
                            ServerEvents.OnCaptcha(userobj, ICallisto.CaptchaState.Canceled);
                            Captcha.MakeTrusted(userobj.raw_guid);
                            return;
                        }
                }

                // Wrong or empty answers count as attempts. The first two get a fresh captcha and
                // the third disconnects.
                userobj.captcha_attempts++;
                if (userobj.captcha_attempts > 2)
                { ServerEvents.OnCaptcha(userobj, ICallisto.CaptchaState.Failed); userobj.Disconnect(); }
                else
                {
                    ServerEvents.OnCaptcha(userobj, ICallisto.CaptchaState.Retried);
                    CaptchaObj captcha = Captcha.Create(userobj);
                    foreach (byte[] packet in captcha.packets)
                        userobj.QueuePacket(packet);
                    userobj.captcha_answer = captcha.answer;
                }

                return;
            }

            CallistoPluginStats.public_messages++;

            // Removes \x02 characters from the text before any further handling.
            text = text.Replace("\x02", string.Empty);
            // A leading "#" is handled as a command. If its target is a linked user, it goes to
            // the linked server and is not broadcast; otherwise OnCommand fires and the text is
            // still handled as chat below.
            if (text.StartsWith("#"))
            {
                var ccobj = Helpers.EvaluateClientCommandString(text.Substring(1));
                if (CallistoServer.Linker.IsLinking && ccobj.tUser != null)
                    if (ccobj.tUser.IsLinked)
                        { CallistoServer.Linker.SendPacket(LinkPacketHelpers.AdminCommand(userobj.name,
                            ccobj.tUser.Name, ccobj.cmdText.Split(new []{" "}, StringSplitOptions.None)[0],
                            ccobj.args)); return; }
                ServerEvents.OnCommand(userobj, ccobj.cmdText, ccobj.tUser, ccobj.args);
            }
            
            // LoggedIn is checked again here and after OnTextReceived, in case a command or event
            // ended the session.
            if (!userobj.LoggedIn) return;

            ServerEvents.OnTextReceived(userobj, text);

            if (!userobj.LoggedIn)return;
            if (CallistoServer.Linker.IsLinking && userobj.Vroom == 0)
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.TextReceived(userobj, text));

            // OnTextBefore may rewrite the text; an empty result stops the broadcast.
            text = ServerEvents.OnTextBefore(userobj, text);
            if (text.Length > 0 && userobj.LoggedIn)
            {
                UserPool.BroadcastToUnignored(userobj, ChatPacketHelpers.Public(userobj.name, text));
                WebPool.BroadcastPublic(userobj, text);
                ServerEvents.OnTextAfter(userobj, text);
                if (CallistoServer.Linker.IsLinking && userobj.Vroom == 0)
                    CallistoServer.Linker.SendPacket(ChatPacketHelpers.Public(userobj.name, text));
                // Marks the session as having spoken, one of the conditions for the spambot ban in
                // DoTasks.
                userobj.session_text_received = true;
            }
        }

        private void ProcessEmote(WebUser userobj, string args, uint time)
        {
            string text = args;
            if (userobj.IsFlooding(text, time))
            {
                if (ServerEvents.OnFlood(userobj, ICallisto.ProtoMessage.Emote))
                { userobj.Disconnect(); return; }
            }

            if (text.Length > 200)
            { userobj.Disconnect(); return; }

            // Unlike public text, an emote sent before the captcha is passed is dropped silently
            // and not counted as an attempt.
            if (!userobj.has_captched) return;

            CallistoPluginStats.public_messages++;

            text = text.Replace("\x02", string.Empty);
            ServerEvents.OnEmoteReceived(userobj, text);

            if (!userobj.LoggedIn) return;
            if (CallistoServer.Linker.IsLinking && userobj.Vroom == 0)
                CallistoServer.Linker.SendPacket(LinkPacketHelpers.EmoteReceived(userobj, text));

            text = ServerEvents.OnEmoteBefore(userobj, text);
            if (text.Length > 0 && userobj.LoggedIn)
            {
                UserPool.BroadcastToUnignored(userobj, ChatPacketHelpers.Emote(userobj.name, text));
                WebPool.BroadcastEmote(userobj, text);
                ServerEvents.OnEmoteAfter(userobj, text);
                if (CallistoServer.Linker.IsLinking && userobj.Vroom == 0)
                    CallistoServer.Linker.SendPacket(ChatPacketHelpers.Emote(userobj.name, text));
                userobj.session_text_received = true;
            }
        }

        /// <summary>
        /// Same flood, length and captcha gates as emotes. The whole argument is parsed as a
        /// command with no "#" prefix and is never broadcast as chat.
        /// </summary>
        private void ProcessCommand(WebUser userobj, string args, uint time)
        {
            string text = args;
            if (userobj.IsFlooding(text, time))
            {
                if (ServerEvents.OnFlood(userobj, ICallisto.ProtoMessage.Command))
                { userobj.Disconnect(); return; }
            }

            if (text.Length > 200)
            { userobj.Disconnect(); return; }

            if (!userobj.has_captched) return;

            var ccobj = Helpers.EvaluateClientCommandString(text);
            // A command aimed at a linked user is sent to the linked server with only the first
            // word of cmdText and is not raised locally.
            if (CallistoServer.Linker.IsLinking && ccobj.tUser != null)
                if (ccobj.tUser.IsLinked)
                    {
                        CallistoServer.Linker.SendPacket(LinkPacketHelpers.AdminCommand(userobj.name,
                            ccobj.tUser.Name, ccobj.cmdText.Split(new[] { " " }, StringSplitOptions.None)[0],
                            ccobj.args)); return;
            }
            ServerEvents.OnCommand(userobj, ccobj.cmdText, ccobj.tUser, ccobj.args);
        }
    }
}
