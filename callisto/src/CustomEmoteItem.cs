namespace callisto
{
    /// <summary>
    /// One custom emoticon of a user.
    /// </summary>
    class CustomEmoteItem
    {
        public string Shortcut;
        public byte Size;
        public byte[] Image;
    }
}
