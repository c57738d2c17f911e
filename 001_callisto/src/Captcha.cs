using System;
using System.Collections.Generic;

namespace callisto
{
    /// <summary>
    /// The captcha that web users with an untrusted guid must answer.
    /// </summary>
    static class Captcha
    {
        public static void LoadGuids() { }
        public static void SaveGuids() { }
        public static bool IsTrusted(Guid guid) { throw new NotImplementedException(); }
        public static void MakeTrusted(Guid guid) { throw new NotImplementedException(); }
        public static CaptchaObj Create(WebUser userobj) { throw new NotImplementedException(); }
    }

    class CaptchaObj
    {
        public List<byte[]> packets = new List<byte[]>();
        public int answer;
    }
}
