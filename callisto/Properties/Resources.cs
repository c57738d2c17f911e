/*
 * Exposes the program's embedded resources as static properties. The emoticon sheet is fetched by
 * name through a ResourceManager on every read. The web avatar bytes are decoded once from a
 * base64 literal when the class is first used, and each read hands out a copy.
 */
using System;
using System.Drawing;
using System.Resources;

namespace callisto.Properties
{
    /// <summary>
    /// The program's embedded resources; the emoticon sheet is kept in Resources.resx.
    /// </summary>
    static class Resources
    {
        /// <summary>
        /// The base name must match the embedded resource's full name in this assembly, or
        /// GetObject throws MissingManifestResourceException on the first read. A resource that is
        /// not a Bitmap makes the emoticons cast throw InvalidCastException.
        /// </summary>
        private static ResourceManager manager = new ResourceManager("callisto.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// The emoticon sheet that Emoticons.LoadEmoticons cuts up.
        /// </summary>
        internal static Bitmap emoticons { get { return (Bitmap)manager.GetObject("emoticons"); } }

        /// <summary>
        /// The web users' avatar: a blank 48x48 JPEG placeholder.
        /// </summary>
        internal static byte[] web { get { return (byte[])web_data.Clone(); } }

        /// <summary>
        /// Decoded once, during type initialisation. The web property returns a clone, so a caller
        /// that edits its array cannot change the bytes that later callers get.
        /// </summary>
        private static readonly byte[] web_data = Convert.FromBase64String(
            "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcp" +
            "LDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIy" +
            "MjIyMjIyMjIyMjIyMjL/wAARCAAwADADASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAA" +
            "AgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6" +
            "Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXG" +
            "x8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREA" +
            "AgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5" +
            "OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPE" +
            "xcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD3+iiigAooooAKKKKACiiigAooooAKKKKA" +
            "CiiigAooooAKKKKAP//Z");
    }
}
