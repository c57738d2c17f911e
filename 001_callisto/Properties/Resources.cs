using System;

namespace callisto.Properties
{
    /// <summary>
    /// The program's embedded resources.
    /// </summary>
    static class Resources
    {
        internal static byte[] web { get { throw new NotImplementedException(); } }
    }
}
