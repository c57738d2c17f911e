/*
 * Keeps a set of IPv4 addresses treated as proxies and answers whether a user's address is one.
 * The set is loaded from the 'proxy' file under Settings.Path as packed 4-byte addresses. It grows
 * through a background download that Update starts and through AddNonTorProxy, and the file is
 * rewritten in full after additions. IsProxy first checks a fixed list of address prefixes, then
 * the set under its lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.IO;
using ICallisto;

namespace callisto
{
    class Proxies
    {
        static List<IPAddress> items = new List<IPAddress>();
        static Thread thread;

        /// <summary>
        /// Matched as text prefixes of the dotted address; the trailing dot keeps e.g. 46.16. from
        /// matching 46.160.x.x.
        /// </summary>
        static string[] HotspotShield = new string[]{
            "46.16.", "64.55.", "69.22.", "69.162.", 
            "69.167.", "74.115.", "128.241.", 
            "140.174.", "204.2.", "206.14.", 
            "209.107.", "199.255.", "151.37.", "87.222."
        };

        public static void Load()
        {
            try
            {
                // Entries are consecutive 4-byte addresses, and a trailing fragment under 4 bytes
                // is ignored. If the read fails, the list is left as it was, since Clear runs only
                // after a successful read.
                List<byte> data = new List<byte>(File.ReadAllBytes(Settings.Path + "proxy"));
                items.Clear();
                while (data.Count >= 4)
                {
                    items.Add(new IPAddress(data.GetRange(0, 4).ToArray()));
                    data.RemoveRange(0, 4);
                }
            }
            catch { }
        }

        public static void Update()
        {
            // Each call starts a new download thread whose results merge into the same list.
            thread = new Thread(Worker);
            thread.Start();
        }

        public static void AddNonTorProxy(UserObject userobj)
        {
            // The list is shared with the update's thread, so each use of it takes its lock.
            lock (items)
            {
                // A duplicate address leaves both the list and the file untouched.
                if (!items.Contains(userobj.external_ip))
                {
                    items.Add(userobj.external_ip);

                    List<byte> data = new List<byte>();
                    foreach (IPAddress a in items) data.AddRange(a.GetAddressBytes());

                    try
                    {
                        File.WriteAllBytes(Settings.Path + "proxy", data.ToArray());
                    }
                    catch { }
                }
            }
        }

        public static bool IsProxy(IUser userobj) {

            string ip = userobj.ExternalIP.ToString();

            foreach (string hsip in HotspotShield)
                if (ip.StartsWith(hsip))
                    return true;

            lock (items)
                return items.Contains(userobj.ExternalIP);
        
        }

        private static void Worker()
        {
            System.Net.WebResponse response = null;
            try
            {
                // Create the web request.
                System.Net.HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://proxy.org/tor_blacklist.txt");
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; WOW64; SLCC1; .NET CLR 2.0.50727; .NET CLR 3.0.04506; Media Center PC 5.0)";
                request.Timeout = 10000;

                // Get response 
                response = request.GetResponse();

                Stream stream = response.GetResponseStream();
                StreamReader sr = new StreamReader(stream);

                while (!sr.EndOfStream)
                {
                    string s = sr.ReadLine();
                    // Only lines in this rewrite-rule form are read, and the 28 characters removed
                    // are exactly that prefix; e.g. ...192\.0\.2\.1$ [OR] becomes 192.0.2.1.
                    if (s.StartsWith("RewriteCond %{REMOTE_ADDR} ^"))
                    {
                        s = s.Substring(28);
                        s = s.Replace("[OR]", string.Empty);
                        s = s.Replace("$", string.Empty);
                        s = s.Replace("\\", string.Empty);
                        s = s.Trim();
                        IPAddress ip;
                        if (IPAddress.TryParse(s, out ip))
                            lock (items)
                                if (!items.Contains(ip))
                                    items.Add(ip);
                    }
                }

                sr.Close();
                stream.Flush();
                stream.Close();
                response.Close();

                // Save the proxy list
                List<byte> data = new List<byte>();
                // The file is rewritten with the whole list, including addresses loaded earlier or
                // added by AddNonTorProxy.
                lock (items)
                {
                    foreach (IPAddress ip in items) data.AddRange(ip.GetAddressBytes());
                    File.WriteAllBytes(Settings.Path + "proxy", data.ToArray());
                }

            }
            catch { }
            // A read that throws partway still closes the response and its stream.
            finally { if (response != null) response.Close(); }
        }
    }

}
