namespace callisto
{
    /// <summary>
    /// One admin account of passwords.xml.
    /// </summary>
    class PasswordItem
    {
        public string Username;
        public string Password;
        public ICallisto.AdminLevel Level;
    }
}
