/*
 * Holds process-wide server counters in static fields and exposes them read-only through the
 * IStats properties, so every instance reports the same values. Other code writes the internal
 * fields directly. ResetStats zeroes them all, and the server background worker calls it when it
 * starts. CurrentUserCount is not stored here; it is read live from UserPool on each call.
 */
using ICallisto;

namespace callisto
{
    class CallistoPluginStats : IStats
    {
        internal static uint peak_user_count=0;
        internal static uint part_count = 0;
        internal static uint join_count=0;
        internal static uint rejection_count = 0;
        internal static uint flood_count=0;
        internal static uint invalid_login_attempts = 0;
        internal static uint private_messages=0;
        internal static uint public_messages = 0;
        /// <summary>
        /// The byte totals are ulong, while the other counters are uint and wrap to 0 after
        /// 4294967295 in unchecked code.
        /// </summary>
        internal static ulong data_sent = 0;
        internal static ulong data_received = 0;

        internal static void ResetStats()
        {
            peak_user_count = 0;
            part_count = 0;
            join_count = 0;
            rejection_count = 0;
            flood_count = 0;
            invalid_login_attempts = 0;
            private_messages = 0;
            public_messages = 0;
            data_sent = 0;
            data_received = 0;
        }

        /// <summary>
        /// ResetStats does not affect this value, since it comes from the pool's count at the
        /// moment of the call.
        /// </summary>
        public uint CurrentUserCount
        {
            get { return UserPool.UserCount; }
        }

        public uint PeakUserCount
        {
            get { return peak_user_count; }
        }

        public uint PartCount
        {
            get { return part_count; }
        }

        public uint JoinCount
        {
            get { return join_count; }
        }

        public uint RejectionCount
        {
            get { return rejection_count; }
        }

        public uint FloodCount
        {
            get { return flood_count; }
        }

        public uint InvalidLoginAttempts
        {
            get { return invalid_login_attempts; }
        }

        public uint PrivateMessages
        {
            get { return private_messages; }
        }

        public uint PublicMessages
        {
            get { return public_messages; }
        }

        public ulong DataSent
        {
            get { return data_sent; }
        }

        public ulong DataReceived
        {
            get { return data_received; }
        }
    }
}
