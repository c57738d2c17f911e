using System;
using System.Drawing;
using System.Resources;

namespace callisto.Properties
{
    /// <summary>
    /// The program's embedded resources; the images are kept in Resources.resx.
    /// </summary>
    static class Resources
    {
        private static ResourceManager manager = new ResourceManager("callisto.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// The emoticon sheet that Emoticons.LoadEmoticons cuts up.
        /// </summary>
        internal static Bitmap emoticons { get { return (Bitmap)manager.GetObject("emoticons"); } }

        internal static byte[] web { get { throw new NotImplementedException(); } }
    }
}
