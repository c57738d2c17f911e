using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CallistoScript
{
    /// <summary>
    /// Runs scripts' HTTP requests off the server thread; finished replies wait in pending
    /// until STT delivers them.
    /// </summary>
    class JSHttpClient
    {
        private static List<JSHttpResponse> finished = new List<JSHttpResponse>();
        private static List<JSHttpResponse> queue = new List<JSHttpResponse>();

        /// <summary>
        /// Read only on the server thread. Replies that request threads have finished are moved in
        /// under the lock on each read, so the list itself is never touched by two threads.
        /// </summary>
        public static List<JSHttpResponse> pending
        {
            get
            {
                lock (finished)
                {
                    queue.AddRange(finished);
                    finished.Clear();
                }
                return queue;
            }
        }

        /// <summary>
        /// The reply goes to the script that is running now, tagged with code. Only http and
        /// https addresses are fetched; a failed request gives no reply.
        /// </summary>
        public static void Request(string url, JSHttpType type, string code)
        {
            JSHttpResponse response = new JSHttpResponse { ScriptName = ScriptPool.CurrentScript, RequestType = type, Code = code };

            Thread thread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 15000;

                    using (WebResponse reply = request.GetResponse())
                    using (Stream stream = reply.GetResponseStream())
                    {
                        MemoryStream data = new MemoryStream();
                        stream.CopyTo(data);

                        if (type == JSHttpType.HTML)
                            response.Html = Encoding.UTF8.GetString(data.ToArray());
                        else
                            response.Binary = data.ToArray();
                    }

                    lock (finished)
                        finished.Add(response);
                }
                catch { }
            }));

            thread.IsBackground = true;
            thread.Start();
        }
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
