// Stand-in for the Auth0.OidcClient package (a sign-in service), which no registry here serves.
// Its login never succeeds: there is no sign-in service to reach.
using Duende.IdentityModel.OidcClient;

namespace Auth0.OidcClient
{
    public class Auth0ClientOptions
    {
        public string Domain { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        public string Scope { get; set; }
    }

    public class Auth0Client
    {
        public Auth0Client(Auth0ClientOptions options) => Options = options;

        public Auth0ClientOptions Options { get; }

        public Task<LoginResult> LoginAsync(object extraParameters = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(new LoginResult("sign_in_unavailable", $"The sign-in service {Options?.Domain} can't be reached."));

        public Task LogoutAsync() => Task.CompletedTask;
    }
}
