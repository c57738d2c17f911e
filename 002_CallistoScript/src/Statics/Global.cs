using System;
using smnetjs;

namespace CallistoScript.Statics
{
    /// <summary>
    /// The global object of every script.
    /// </summary>
    static class Global
    {
        internal static int printCount = 0;
    }
}
