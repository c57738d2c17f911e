/*
 * Defines the numeric codes that the server and plugins share: admin levels, wire message ids,
 * link modes and link errors, and the reasons and states passed to plugin events. Several enums
 * give one number more than one name. Such aliases compare equal, so code cannot tell which name
 * was used.
 */
namespace ICallisto
{
    /// <summary>
    /// Sent on the wire as a byte and saved as a number. The level-0 names are one value.
    /// </summary>
    public enum AdminLevel : byte
    {
        None = 0,
        NONE = 0,
        Normal = 0,
        User = 0,
        USER = 0,
        /// <summary>
        /// Owner and SuperAdmin are both 3, so a comparison or a cast from the number cannot tell
        /// them apart.
        /// </summary>
        Mod = 1,
        Admin = 2,
        SuperAdmin = 3,
        Owner = 3
    }

    /// <summary>
    /// Message ids: byte 2 of every frame. Ares chat protocol numbers where that protocol has the
    /// message; the room link and extension messages take free numbers.
    /// </summary>
    public enum ProtoMessage : byte
    {
        Error = 0,
        Login = 2,
        LoginAck = 3,
        UpdateStatus = 4,
        UpdateUserStatus = 5,
        /// <summary>
        /// UpdateUser shares 5 with UpdateUserStatus, and the pairs at 9, 13 and 80 share numbers
        /// the same way. A switch over this enum may list only one name of each pair, since
        /// duplicate case values do not compile.
        /// </summary>
        UpdateUser = 5,
        Redirect = 6,
        AutoLogin = 7,
        Avatar = 9,
        AvatarBroadcast = 9,
        Public = 10,
        Emote = 11,
        PersonalMessage = 13,
        PersonalMessageBroadcast = 13,
        FastPing = 14,
        Join = 20,
        Part = 22,
        Private = 25,
        IsIgnoringYou = 26,
        OfflineUser = 27,
        UserListItem = 30,
        Topic = 31,
        TopicFirst = 32,
        UserListEnd = 35,
        NoSuch = 44,
        IgnoreList = 45,
        AddShare = 50,
        RemShare = 51,
        Browse = 52,
        EndOfBrowse = 53,
        BrowseError = 54,
        BrowseItem = 55,
        StartOfBrowse = 56,
        Search = 60,
        SearchHit = 61,
        EndOfSearch = 62,
        Dummy = 64,
        SuperNodes = 70,
        DirectChatPush = 72,
        Command = 74,
        OpChange = 75,
        ClientCompressed = 80,
        CmdZip = 80,
        Url = 82,
        MyFeatures = 92,

        /// <summary>
        /// Numbers 100 to 115 form one block and 200 to 250 another, with gaps that no name covers.
        /// A cast from an unknown byte still yields a ProtoMessage value, only an unnamed one.
        /// </summary>
        RequestLink = 100,
        RequestLinkAck = 101,
        LinkError = 102,
        Pong = 103,
        PublicReceive = 104,
        EmoteReceive = 105,
        LinkRelayToUser = 106,
        LinkBroadcast = 107,
        LinkAdminMessage = 108,
        ServerCommandAllowed = 109,
        ServerCommand = 110,
        FolderContentsRequest = 111,
        ForcePM = 112,
        SetCustomTags = 113,
        SendCustomNameText = 114,
        CLIENT_TO_PARENT = 115,

        CustomData = 200,
        CustomDataAll = 201,
        CustomFont = 204,
        VoiceChatSupported = 205,
        VoiceChatFirst = 206,
        VoiceChatFirstTo = 207,
        VoiceChatChunk = 208,
        VoiceChatChunkTo = 209,
        VoiceChatIgnored = 210,
        VoiceChatNoPrivate = 211,
        VoiceChatUserSupport = 212,
        SupportsCustomEmotes = 220,
        CustomEmoticon = 221,
        CustomEmoticonDelete = 222,
        CallistoExtension = 250
    }

    public enum LinkMode
    {
        Ares,
        Visible,
        Hidden,
        /// <summary>
        /// An alias of Hidden (2). Ares and Visible take 0 and 1 implicitly, so reordering the
        /// members would change their numbers.
        /// </summary>
        LINK_CLIENT = Hidden
    }

    /// <summary>
    /// Sent on the wire as a byte in the LinkError packet.
    /// </summary>
    public enum LinkError : byte
    {
        RoomAlreadyLinking = 0,
        BadHashlink = 1,
        SelfLink = 2,
        TimedOut = 3,
        LINK_TIMED_OUT = 3,
        CONN_LOST = 4,
        INVALID_CONNECTION = 5,
        LinkingRefused = 6
    }

    public enum CaptchaState
    {
        /// <summary>
        /// These members have no explicit numbers and count from 0 in order, so inserting one
        /// shifts every later value.
        /// </summary>
        Tested,
        Canceled,
        Failed,
        Retried
    }

    public enum NativeRejectionType
    {
        Banned,
        MaxClientsExcess,
        JoinFlooding,
        NameExists,
        DelegateRejected
    }

    public enum MimeMessage : byte
    {
        Unavailable,
        RequestDenied,
        RemoteAdmin,
        ReplySwarmID,
        ReplyNoSwarm,
        TransfersAvailable,
        IconLength,
        OwnerLength
    }

    /// <summary>
    /// Ares language ids, the same numbers as callisto's LanguageCode.
    /// </summary>
    public enum Language : byte
    {
        /// <summary>
        /// The ids skip numbers such as 13 and 17, so a byte from the wire may convert to a
        /// Language that has no name.
        /// </summary>
        English = 10,
        Arabic = 11,
        Chinese = 12,
        Czech = 14,
        Danish = 15,
        Nederlands = 16,
        Greek = 20,
        Hebrew = 21,
        Korean = 22,
        Magyar = 24,
        Norwegian = 25,
        Finnish = 27,
        Français = 28,
        Italian = 29,
        Deutsch = 30,
        Português = 31,
        Russian = 32,
        Spanish = 34,
        Polish = 38
    }
}
