using System;
using System.Collections.Generic;

namespace CallistoScript
{
    /// <summary>
    /// Runs scripts' HTTP requests off the server thread; finished replies wait in pending
    /// until STT delivers them.
    /// </summary>
    class JSHttpClient
    {
        public static List<JSHttpResponse> pending = new List<JSHttpResponse>();
    }

    class JSHttpResponse
    {
        public string ScriptName;
        public JSHttpType RequestType;
        public string Html;
        public byte[] Binary;
        public string Code;
    }
}
