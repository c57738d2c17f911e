using System;
using System.Collections.Generic;
using ICallisto;

namespace callisto
{
    /// <summary>
    /// Records of recent joins, behind the max-clients and join-flood checks.
    /// </summary>
    static class UserRecordManager
    {
        public static List<object> items = new List<object>();

        public static bool IsMaxClientsExcess(IUser userobj, int max) { return false; }
        public static bool IsJoinFlooding(IUser userobj) { return false; }
        public static void AddRecord(IUser userobj) { }
    }
}
