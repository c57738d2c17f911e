/*
 * Exposes room settings to scripts as a static object named Room. Each getter reads Callisto.Room
 * on access, while topic, font and the URL methods write back to it.
 */
using smnetjs;
using ICallisto;
using CallistoScript.Statics;

namespace CallistoScript.Statics
{
    [JSEmbedded(Name="JSRoomClass", AccessibleName="Room")]
    static class JSRoomClass
    {
        public static string externalIp { get { return Callisto.Room.ExternalIP.ToString(); } }
        public static string botName { get { return Callisto.Room.BotName; } }
        public static string hashlink { get { return Callisto.Room.Hashlink; } }    
        public static string language { get { return Callisto.Room.Language.ToString(); } }
        public static string name { get { return Callisto.Room.Name; } }
        public static int port { get { return Callisto.Room.Port; } }

        public static string topic
        {
            get { return Callisto.Room.Topic; }
            set { Callisto.Room.Topic = value; }
        }

        public static CallistoFont font
        {
            get { return new CallistoFont(Callisto.Room.Font.Name, Callisto.Room.Font.Size); }
            // The size is cast to byte, so sizes above 255 wrap, e.g. 300 becomes 44; AresFont
            // takes size before name, the reverse of CallistoFont.
            set { Callisto.Room.Font = new AresFont((byte)value.size, value.name); }
        }

        public static void setUrl(object arg1, object arg2)
        {
            // Any call without two strings is ignored without error.
            if (arg1 is string && arg2 is string) Callisto.Room.UpdateURL((string)arg1, (string)arg2);
        }

        /// <summary>
        /// Calls the parameterless UpdateURL overload.
        /// </summary>
        public static void clearUrl() { Callisto.Room.UpdateURL(); }
    }
}
