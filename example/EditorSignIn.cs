/*
 * Stand-in for the CMS host's sign-in: HTTP Basic against the user names and passwords listed
 * under "Editors" in appsettings; a signed-in user has the role WebEditors.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Brariren.Example;

public class EditorSignIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Basic";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        // A request without a Basic header gets NoResult, so it stays anonymous instead of
        // failing, and only endpoints that require authorization challenge it.
        if (!header.StartsWith(SchemeName + " "))
            return Task.FromResult(AuthenticateResult.NoResult());

        // Splits at the first colon only, so "alice:p:q" gives the user "alice" and the password
        // "p:q".
        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header[(SchemeName.Length + 1)..])).Split(':', 2);
        // An unknown user reads as null, and the next check refuses null or empty passwords, so a
        // configured entry with no password can never sign in.
        var password = configuration[$"Editors:{credentials[0]}"];
        if (credentials.Length < 2 || string.IsNullOrEmpty(password) || password != credentials[1])
            return Task.FromResult(AuthenticateResult.Fail("Unknown user or wrong password"));

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, credentials[0]), new Claim(ClaimTypes.Role, "WebEditors")], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // The header is set before the base challenge answers 401, so clients see that Basic
        // credentials are wanted.
        Response.Headers.WWWAuthenticate = SchemeName;
        return base.HandleChallengeAsync(properties);
    }
}
