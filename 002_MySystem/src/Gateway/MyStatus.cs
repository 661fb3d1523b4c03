namespace Gateway
{
    /// <summary>
    /// Two-digit prefixes of the error codes; callers append two more digits, so "1902" is the
    /// second "other" error and MyHttpResult's default "1999" is the last one.
    /// </summary>
    class MyStatus
    {
        public const string ERRPRE_WEBEXCEPTION = "10";
        public const string ERRPRE_EXCEPTION = "11";
        public const string ERRPRE_COMMAND = "12";
        public const string ERRPRE_OTHER = "19";
    }
}
