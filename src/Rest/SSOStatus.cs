using Core.Rest.Responses;

namespace Core.Rest
{
    /// <summary>
    /// Single sign-on configuration of a subdomain; a null Domain means no SSO.
    /// </summary>
    public class SSOStatus
    {
        public string Domain { get; set; }
        public string ClientId { get; set; }
        public SSOSiteSkin SiteSkin { get; set; }
    }

    public class SSOStatusResponse
    {
        public SSOStatus Status { get; set; }
    }
}
