/*
 * Resolves an admin level from a password and appends login results to admin_login_attempts.txt
 * under Settings.Path. GetLevel compares a plain-text password with each stored PasswordItem.
 * IsSHA1Login instead checks a 20-byte hash built from the user's cookie, the server IP and the
 * password's SHA1, then sets the level on the user itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace callisto
{
    class PasswordManager
    {
        public static ICallisto.AdminLevel GetLevel(ICallisto.IUser userobj, string password)
        {
            // The first exact match wins; if none matches, an invalid attempt is logged and NONE
            // is returned.
            PasswordItem px = Passwords.Items.Find(i => i.Password == password);

            if(px != null)
            {
                LoginHistory(userobj.Name + " [" + userobj.ExternalIP + "] logged in with password");
                return px.Level;
            }

            LoginHistory(userobj.Name + " [" + userobj.ExternalIP + "] logged in with invalid password");
            return ICallisto.AdminLevel.NONE;
        }


        public static bool IsSHA1Login(UserObject userobj, byte[] data)
        {
            // Users already above NONE, or on localhost, are not checked and get false.
            if (userobj.level > ICallisto.AdminLevel.NONE || userobj.local_host)
                return false;

            if (data.Length != 20)
                return false;

            foreach (PasswordItem pw in Passwords.Items)
            {
                List<byte> b = new List<byte>();

                // The hash input is the cookie bytes in the machine byte order BitConverter uses,
                // then the server IP bytes, then the SHA1 of the UTF-8 password. The SHA1 of that
                // input must equal data.
                b.AddRange(BitConverter.GetBytes(userobj.cookie));
                b.AddRange(Settings.ServerIP.GetAddressBytes());
                b.AddRange(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(pw.Password)));

                byte[] hash = SHA1.Create().ComputeHash(b.ToArray());

                // A failed check writes no log line; only a match is logged.
                if (hash.SequenceEqual(data))
                {
                    LoginHistory(userobj.name + " [" + userobj.external_ip + "] logged in with password");
                    userobj.Level = pw.Level;
                    return true;
                }
            }

            return false;
        }

        private static void LoginHistory(string text)
        {
            // Any file error is swallowed, so a failed log write does not affect the login result.
            try
            {
                StreamWriter sw;
                if (!File.Exists(Settings.Path + "admin_login_attempts.txt"))
                    sw = File.CreateText(Settings.Path + "admin_login_attempts.txt");
                else
                    sw = File.AppendText(Settings.Path + "admin_login_attempts.txt");

                sw.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " " + text);
                sw.Flush();
                sw.Close();
            }
            catch { }
        }
    }
}
