namespace Core.Rest.Responses
{
    /// <summary>
    /// A downloadable device database: its absolute (gzip) URI and MD5.
    /// </summary>
    public class ZenDatabaseFile
    {
        public string Database { get; set; }
        public string MD5 { get; set; }
    }

    /// <summary>
    /// The tenant's look, given with the SSO status.
    /// </summary>
    public class SSOSiteSkin
    {
        public string AppLogo { get; set; }
    }
}
