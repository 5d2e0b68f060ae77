namespace Core.Rest
{
    /// <summary>
    /// A server session made by a password or SSO login: its id, and the user and company it
    /// belongs to.
    /// </summary>
    public class ZenSession
    {
        public string id { get; set; }
        public int userId { get; set; }
        public int companyId { get; set; }
    }

    /// <summary>
    /// Answer of a login: the session, or an error text.
    /// </summary>
    public class ZenSessionResponse
    {
        public ZenSession Session { get; set; }
        public string Error { get; set; }
    }
}
