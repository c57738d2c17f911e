namespace callisto
{
    /// <summary>
    /// One file of a user's shared list, sent back as it came for browse and search.
    /// </summary>
    class SharedFileObject
    {
        public ICallisto.MimeMessage type;
        public uint size;
        public byte[] content;
    }
}
