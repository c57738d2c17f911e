/*
 * Static helpers shared by the chat server for text, names, network checks and command parsing.
 * The text helpers turn script escapes into inline control characters or strip them again. The
 * username formatters clean a name the same way for socket and web users. When a new name is
 * proposed, they reject it unless it is unique across both user pools. IsTextFlood and
 * SoftenFlooding share the static last_typer window of recent senders' addresses, and the command
 * parser resolves a target user by exact name, quoted prefix or numeric ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;
using ICallisto;
using System.Security.Cryptography;

namespace callisto
{
    class Helpers
    {
        /// <summary>
        /// Sliding window of up to eight sender addresses across all users, shared by IsTextFlood
        /// and SoftenFlooding and not tied to any one user.
        /// </summary>
        public static List<IPAddress> last_typer = new List<IPAddress>();

        /// <summary>
        /// Strips Aresware formatting tags from text.
        /// </summary>
        /// <param name="text">The text to strip formatting from.</param>
        /// <returns>Stripped text</returns>
        public static string StripColors(string text)
        {
            string clean = text;

            // Removes code 3 or 5 only together with its two digits, so a code 3 followed by
            // letters survives. The replacement runs only when either code is present.
            if (Regex.IsMatch(clean, @"\x03|\x05", RegexOptions.IgnoreCase))
                clean = Regex.Replace(clean, @"(\x03|\x05)[0-9]{2}", "");

            clean = clean.Replace("\x06", "");
            clean = clean.Replace("\x07", "");
            // The tab character is code 9, the italic toggle, so real tabs are stripped along with
            // it.
            clean = clean.Replace("\t", "");
            clean = clean.Replace("\x02", "");
            clean = clean.Replace("\xAD", "");

            return clean;
        }

        /// <summary>
        /// Formats the CallistoScript color codes.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string FormatAresColorCodes(string text)
        {
            string formatted = text;

            formatted = formatted.Replace("\u00023", "\x03");
            formatted = formatted.Replace("\u00025", "\x05");
            formatted = formatted.Replace("\u00026", "\x06");
            formatted = formatted.Replace("\u00027", "\x07");
            formatted = formatted.Replace("\u00029", "\x09");

            return formatted;
        }

        /// <summary>
        /// Converts a ComboBox language index to an Ares language
        /// </summary>
        /// <param name="index">The ComboBox's index</param>
        /// <returns>The Ares language ID</returns>
        public static byte ComboBoxLanguageToAresLanguage(int index)
        {
            // Indexes 0 to 18 map in the listed order. Anything else, e.g. -1 for no selection or
            // 19, falls back to English.
            switch (index)
            {
                case 0:
                    return (byte)LanguageCode.Arabic;
                case 1:
                    return (byte)LanguageCode.Chinese;
                case 2:
                    return (byte)LanguageCode.Czech;
                case 3:
                    return (byte)LanguageCode.Danish;
                case 4:
                    return (byte)LanguageCode.Deutsch;
                case 5:
                    return (byte)LanguageCode.English;
                case 6:
                    return (byte)LanguageCode.Finnish;
                case 7:
                    return (byte)LanguageCode.Français;
                case 8:
                    return (byte)LanguageCode.Greek;
                case 9:
                    return (byte)LanguageCode.Hebrew;
                case 10:
                    return (byte)LanguageCode.Italian;
                case 11:
                    return (byte)LanguageCode.Korean;
                case 12:
                    return (byte)LanguageCode.Magyar;
                case 13:
                    return (byte)LanguageCode.Nederlands;
                case 14:
                    return (byte)LanguageCode.Norwegian;
                case 15:
                    return (byte)LanguageCode.Polish;
                case 16:
                    return (byte)LanguageCode.Português;
                case 17:
                    return (byte)LanguageCode.Russian;
                case 18:
                    return (byte)LanguageCode.Spanish;
            }

            return (byte)LanguageCode.English;
        }

        /// <summary>
        /// Gets the current unix time.
        /// </summary>
        public static uint UnixTime { get { return (uint)((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds); } }

        /// <summary>
        /// Check if an IP is local
        /// </summary>
        /// <param name="ip">IP Address</param>
        /// <returns>True if local</returns>
        public static bool IsLocalHost(IPAddress ip)
        {
            byte[] pieces = ip.GetAddressBytes();
            switch (pieces[0])
            {
                case 192:
                    if (pieces[1] == 168) return true;
                    break;
                case 127:
                    return true;
                case 10:
                    if (pieces[1] == 0) return true;
                    break;
                default:
                    break;
            }
            // An address equal to Settings.ServerIP also counts, whatever its range.
            if (ip.Equals(Settings.ServerIP))
                return true;
            return false;
        }

        private static Random rnd;

        /// <summary>
        /// Generate a random firewall cookie
        /// </summary>
        public static uint FirewallCookie
        {
            get
            {
                // One Random is created lazily and reused, since instances made in quick
                // succession can share a seed. Next's upper bound is exclusive, so values run from
                // 0 to 65534.
                if (rnd == null) rnd = new Random();
                return (uint)rnd.Next(0, 65535);
            }
        }

        /// <summary>
        /// Extracts packets from a zip
        /// </summary>
        /// <param name="data">The zipped packets</param>
        /// <returns></returns>
        public static AresPacket[] GetPacketsFromZip(byte[] data)
        {
            // The decompressed data is a run of frames: a 2-byte size in machine byte order
            // (little-endian on x86), a 1-byte message id, then that many payload bytes.
            List<byte> packet_data = new List<byte>(Zip.Decompress(data));
            List<AresPacket> packets = new List<AresPacket>();

            // e.g. 05 00 02 followed by five bytes yields one packet with Size 5 and Msg 2. A
            // frame whose payload is not fully present ends the loop, and that frame and any bytes
            // after it are dropped.
            while (packet_data.Count >= 3)
            {
                AresPacket pack = new AresPacket();

                pack.Size = BitConverter.ToUInt16(packet_data.ToArray(), 0);
                pack.Msg = (ProtoMessage)packet_data[2];

                // The +3 covers the header, which is removed before the payload is copied.
                if (packet_data.Count >= (pack.Size + 3))
                {
                    // The header is removed first so GetRange can read the payload from index 0.
                    packet_data.RemoveRange(0, 3);
                    pack.Packet = packet_data.GetRange(0, pack.Size).ToArray();
                    packet_data.RemoveRange(0, pack.Size);
                    packets.Add(pack);
                }
                else
                {
                    break;
                }

            }
            return packets.ToArray();
        }

        public static void FormatUsername(UserObject userobj)
        {

            // Clear if the name is the bot name
            if (userobj.name == Settings.BotName)
                userobj.name = string.Empty;

            // Remove Underlines
            userobj.name = Regex.Replace(userobj.name, "_", " ", RegexOptions.IgnoreCase);

            // Remove other special chars
            userobj.name = Regex.Replace(userobj.name, "￼", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, "\x0C", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, "\xAD", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, "\"", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, "/", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, @"\\", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, @"www\.", "", RegexOptions.IgnoreCase);

            // Limit name to 20 chars if too long
            while (Encoding.UTF8.GetByteCount(userobj.name) > 20)
                userobj.name = userobj.name.Substring(0, userobj.name.Length - 1);
            // Runs after trimming, so a cleared or emptied name becomes 'anon ' plus spawn_time.
            // Trimming drops one character at a time, e.g. twelve 2-byte characters (24 bytes) end
            // as ten.
            if (userobj.name.Length < 2) userobj.name = "anon " + userobj.spawn_time;
        }

        /// <summary>
        /// Same cleaning as the UserObject overload; a result under 2 characters becomes 'ib0t '
        /// plus Time.
        /// </summary>
        public static void FormatUsername(WebUser userobj) {
            // Clear if the name is the bot name
            if (userobj.name == Settings.BotName)
                userobj.name = string.Empty;

            // Remove Underlines
            userobj.name = Regex.Replace(userobj.name, "_", " ", RegexOptions.IgnoreCase);

            // Remove other special chars
            userobj.name = Regex.Replace(userobj.name, "￼", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, "\x0C", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, "\xAD", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, "\"", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, "/", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, @"\\", "", RegexOptions.IgnoreCase);
            userobj.name = Regex.Replace(userobj.name, @"www\.", "", RegexOptions.IgnoreCase);

            // Limit name to 20 chars if too long
            while (Encoding.UTF8.GetByteCount(userobj.name) > 20)
                userobj.name = userobj.name.Substring(0, userobj.name.Length - 1);
            if (userobj.name.Length < 2) userobj.name = "ib0t " + userobj.Time;

        }


        /// <summary>
        /// Formats a username properly after the user wanted to set a new name.
        /// </summary>
        /// <param name="userobj">The user to be effected</param>
        /// <param name="proposed_name">The nick proposed</param>
        public static void FormatUsername(UserObject userobj, string proposed_name)
        {

            // Deny setting name to the bot name
            if (proposed_name == Settings.BotName)
                return;

            // Remove Underlines
            proposed_name = Regex.Replace(proposed_name, "_", " ", RegexOptions.IgnoreCase);

            // Remove other special chars
            proposed_name = Regex.Replace(proposed_name, "￼", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, "\x0C", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, "\xAD", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, "\"", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, "/", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, @"\\", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, @"www\.", "", RegexOptions.IgnoreCase);


            //Deny setting it to nothing
            if (proposed_name.Length < 2)
                return;

            // Limit name to 20 chars if too long
            while (Encoding.UTF8.GetByteCount(proposed_name) > 20)
                proposed_name = proposed_name.Substring(0, proposed_name.Length - 1);


            // Check for duplicates
            foreach (UserObject a in UserPool.Pool)
                if (a.Connected)
                    if (a.logged_in)
                        if (a.id != userobj.Id)
                            if (a.org_name == proposed_name || a.name == proposed_name)
                                return;

            // Web users are compared without an ID check, since the caller is a UserObject. All
            // comparisons are exact and case-sensitive.
            foreach (WebUser a in WebPool.Pool) {
                if (a.InUse)
                    if (a.LoggedIn)
                        if (a.OrgName == proposed_name || a.name == proposed_name)
                            return;
            }

            // Reached only when the name is not the bot's name, keeps at least 2 characters after
            // cleaning, and matches no name or org_name of another logged-in user. Otherwise the
            // old name stays. Trimming to 20 bytes after the length test cannot bring a name below
            // 2 characters.
            userobj.name = proposed_name;
        }

        /// <summary>
        /// Web-user counterpart: here socket users are compared without an ID check, and the caller
        /// is skipped in WebPool by Id.
        /// </summary>
        public static void FormatUsername(WebUser userobj, string proposed_name) {
            // Deny setting name to the bot name
            if (proposed_name == Settings.BotName)
                return;

            // Remove Underlines
            proposed_name = Regex.Replace(proposed_name, "_", " ", RegexOptions.IgnoreCase);

            // Remove other special chars
            proposed_name = Regex.Replace(proposed_name, "￼", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, "\x0C", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, "\xAD", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, "\"", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, "/", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, @"\\", "", RegexOptions.IgnoreCase);
            proposed_name = Regex.Replace(proposed_name, @"www\.", "", RegexOptions.IgnoreCase);


            //Deny setting it to nothing
            if (proposed_name.Length < 2)
                return;

            // Limit name to 20 chars if too long
            while (Encoding.UTF8.GetByteCount(proposed_name) > 20)
                proposed_name = proposed_name.Substring(0, proposed_name.Length - 1);


            // Check for duplicates
            foreach (UserObject a in UserPool.Pool)
                if (a.Connected)
                    if (a.logged_in)
                        if (a.org_name == proposed_name || a.name == proposed_name)
                            return;

            foreach (WebUser a in WebPool.Pool) {
                if (a.InUse)
                    if (a.LoggedIn)
                        if (a.Id != userobj.Id)
                            if (a.OrgName == proposed_name || a.name == proposed_name)
                                return;
            }

            userobj.name = proposed_name;
        }

        /// <summary>
        /// Detects a text flood.
        /// </summary>
        /// <param name="userobj"></param>
        /// <returns></returns>
        public static bool IsTextFlood(IUser userobj)
        {
            // Each message appends the sender and keeps only the last eight; e.g. one address
            // sending eight messages with nobody else in between fills the window and trips the
            // check.
            last_typer.Add(userobj.ExternalIP);

            if (last_typer.Count > 8) last_typer.RemoveAt(0);

            int attempts = 0;

            foreach (IPAddress ip in last_typer)
                if (ip.Equals(userobj.ExternalIP))
                    attempts++;

            // The window is cleared even for admins or local users, who are never reported, so the
            // count restarts for everyone.
            if (attempts == 8)
            {
                last_typer.Clear();
                if (userobj.Level == ICallisto.AdminLevel.User && !userobj.IsLocalHost)
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Softens a text flood
        /// </summary>
        public static void SoftenFlooding()
        {
            // Pushes a placeholder address (IPAddress.Any) that displaces the oldest entry, so a
            // sender needs one more message to fill the window.
            last_typer.Add(IPAddress.Any);

            if (last_typer.Count > 8) last_typer.RemoveAt(0);
        }


        /// <summary>
        /// Gets the users responsible for running a command
        /// </summary>
        /// <param name="cmdText">Command to evaluate</param>
        /// <returns></returns>
        public static CommandObject EvaluateClientCommandString(string cmdText)
        {
            // cmdText keeps the full command, while tUser and args stay unset unless a form below
            // matches. Exact-name matches return before args is set.
            CommandObject command = new CommandObject();
            command.cmdText = cmdText;

            // Cut the command itself off.
            int first_space = cmdText.IndexOf(" ");
            if (first_space == -1) return command;
            cmdText = cmdText.Substring(first_space + 1);
            // From here cmdText has at least one character, which the quote test relies on.
            if (cmdText.Length == 0) return command;


            // Target exact name
            command.tUser = UserPool.FindUserByName(cmdText);

            // Handle results
            if (command.tUser != null)
            {
                return command;
            }
            else
            {
                // Web users are tried only when no socket user has that exact name.
                command.tUser = WebPool.FindUserByName(cmdText);
                if (command.tUser != null) return command;
            }
				
			// Linked users are searched only while linking is active, and only by exact name.
			if(CallistoServer.Linker.IsLinking)
			{
				command.tUser = CallistoServer.Linker.linked_users.Find(delegate(LinkedUserObject l){return l.name == cmdText;});
				if(command.tUser != null) return command;
			}

            // Target name with quotes
            if (cmdText.Substring(0, 1) == "\"")
            {
                cmdText = cmdText.Substring(1);

                int second_quote = cmdText.IndexOf("\"");

                // Check
                if (second_quote <= 0)
                    return command;

                // Double check
                if (cmdText.Substring(0, second_quote).Length == 0)
                    return command;

                // Prefix lookups use only the text before the closing quote and go through
                // UserPool, then WebPool, then linked users.
                command.tUser = UserPool.FindUserByNameStartsWith(cmdText.Substring(0, second_quote));

                if (command.tUser == null) command.tUser = WebPool.FindUserByNameStartsWith(cmdText.Substring(0, second_quote));
                
                if (command.tUser == null && CallistoServer.Linker.IsLinking) command.tUser = CallistoServer.Linker.linked_users.Find(delegate(LinkedUserObject l) { return l.name.StartsWith(cmdText.Substring(0, second_quote)); });

                cmdText = cmdText.Substring(second_quote + 1);

                // Double check
                if (cmdText.Length < 2)
                    command.args = string.Empty;
                else
                    command.args = cmdText.Substring(1);

                return command;
            }

            // Last Chance
            int space_index = cmdText.IndexOf(" ");
            ushort target_id;

            // ID form: '12' alone looks up user 12 with no args, and '12 too loud' gives user 12
            // with args 'too loud'. IDs over 65535 or non-numbers fail the parse and leave tUser
            // null.
            if (space_index <= 0)
            {
                if (ushort.TryParse(cmdText, out target_id))
                {
                    command.tUser = UserPool.FindUserByID(target_id);

                    if (command.tUser == null) command.tUser = WebPool.FindUserByID(target_id);

                    return command;
                }

                return command;
            }

            if (ushort.TryParse(cmdText.Substring(0, space_index), out target_id))
            {
                command.tUser = UserPool.FindUserByID(target_id);
                if (command.tUser == null) command.tUser = WebPool.FindUserByID(target_id);
                cmdText = cmdText.Substring(space_index);

                // cmdText still starts with the space here, so Substring(1) drops it, and a lone
                // space leaves args empty.
                if (cmdText.Length < 2)
                    command.args = string.Empty;
                else
                    command.args = cmdText.Substring(1);

                return command;
            }

            return command;
        }

        /// <summary>
        /// Converts a mime to a length
        /// </summary>
        /// <param name="type">Message type</param>
        /// <returns></returns>
        public static uint MimeToLength(MimeMessage type)
        {
            // Fixed lengths per message type; any type not listed returns 0.
            switch (type)
            {
                case MimeMessage.Unavailable:
                    return 20;
                case MimeMessage.RequestDenied:
                    return 24;
                case MimeMessage.RemoteAdmin:
                    return 24;
                case MimeMessage.ReplySwarmID:
                    return 20;
                case MimeMessage.ReplyNoSwarm:
                    return 24;
                case MimeMessage.TransfersAvailable:
                    return 26;
                case MimeMessage.IconLength:
                    return 20;
                case MimeMessage.OwnerLength:
                    return 25;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Formats an item name properly
        /// </summary>
        /// <param name="data">Item data</param>
        /// <returns>Formatted name</returns>
        public static string FileItemFormatName(byte[] data)
        {
            // The name ends at the first byte equal to 1, and the byte just before it is dropped
            // as well; e.g. 41 42 00 01 decodes bytes 0 to 1 as 'AB'. No 1 byte, or one at index
            // 0, gives an empty string.
            List<byte> d = new List<byte>(data);
            int end_pos = d.IndexOf(1);

            if (end_pos <= 0)
                return string.Empty;

            return System.Text.Encoding.UTF8.GetString(d.GetRange(0, end_pos - 1).ToArray());
        }
    }

}
