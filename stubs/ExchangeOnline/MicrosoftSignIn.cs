// Stand-in of Microsoft's sign-in service for MSAL: answers its token endpoint over an in-process HttpClient and plays the browser.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;

namespace ExchangeOnline;

/// <summary>
/// Plays Microsoft's sign-in service for MSAL: MSAL gets its HttpClient and its web UI from this
/// one object, the UI hands back a fresh code for NextSignIn without showing anything, and the
/// token endpoint trades codes and refresh tokens for tokens.
/// </summary>
public sealed class MicrosoftSignIn : HttpMessageHandler, IMsalHttpClientFactory, ICustomWebUi
{
    public const string TenantId = "7a1c9e52-0d3b-4f6e-9a41-2b8d5c6e7f10";

    private readonly ConcurrentDictionary<string, (string name, string oid)> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> grants = new(); // code or refresh token -> email
    private readonly HttpClient client;

    public MicrosoftSignIn()
    {
        this.client = new HttpClient(this);
    }

    /// <summary>Email of the account the next interactive sign-in signs in.</summary>
    public string NextSignIn { get; set; }

    /// <summary>When true the token endpoint refuses every grant (400 invalid_grant).</summary>
    public bool Refuse { get; set; }

    /// <summary>How long the mail stand-ins take an access token it issues; MSAL is always told an hour.</summary>
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Adds (or renames) an account; a null name leaves the name claim out of its id_token.</summary>
    public void AddAccount(string email, string name)
    {
        this.accounts.AddOrUpdate(email, (name, Guid.NewGuid().ToString()), (_, old) => (name, old.oid));
    }

    public HttpClient GetHttpClient() => this.client;

    public Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
    {
        string state = HttpUtility.ParseQueryString(authorizationUri.Query)["state"];
        string code = this.NewGrant(this.NextSignIn);
        return Task.FromResult(new Uri(redirectUri + "?code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state)));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only the v2.0 token endpoint answers here, and every other request gets an empty 404,
        // while the real service also serves its discovery and metadata documents.
        if (request.Method != HttpMethod.Post || !request.RequestUri.AbsolutePath.EndsWith("/oauth2/v2.0/token"))
        {
            return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound) { Content = new StringContent("") };
        }
        var form = HttpUtility.ParseQueryString(await request.Content.ReadAsStringAsync(cancellationToken));
        string grant = form["grant_type"] == "authorization_code" ? form["code"] : form["grant_type"] == "refresh_token" ? form["refresh_token"] : null;
        string email = null;
        if (this.Refuse || grant == null || !this.grants.TryGetValue(grant, out email) || !this.accounts.TryGetValue(email, out var account))
        {
            return Json(System.Net.HttpStatusCode.BadRequest, new { error = "invalid_grant", error_description = "The sign-in was refused." });
        }
        if (form["grant_type"] == "authorization_code") this.grants.TryRemove(grant, out _);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var claims = new Dictionary<string, object>
        {
            ["aud"] = form["client_id"], ["iss"] = "https://login.microsoftonline.com/" + TenantId + "/v2.0",
            ["iat"] = now.ToUnixTimeSeconds(), ["nbf"] = now.ToUnixTimeSeconds(), ["exp"] = now.AddHours(1).ToUnixTimeSeconds(),
            ["tid"] = TenantId, ["oid"] = account.oid, ["preferred_username"] = email, ["ver"] = "2.0",
        };
        if (account.name != null) claims["name"] = account.name;
        // The id_token is unsigned (alg none), unlike the real service, which signs it.
        string idToken = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" })) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims)) + ".";
        return Json(System.Net.HttpStatusCode.OK, new
        {
            token_type = "Bearer",
            scope = form["scope"],
            expires_in = 3600,
            ext_expires_in = 3600,
            access_token = AccessTokens.Issue(email, now + this.AccessTokenLifetime),
            refresh_token = this.NewGrant(email),
            id_token = idToken,
            client_info = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { uid = account.oid, utid = TenantId })),
        });
    }

    private string NewGrant(string email)
    {
        string grant = Guid.NewGuid().ToString("N");
        this.grants[grant] = email ?? "";
        return grant;
    }

    private static HttpResponseMessage Json(System.Net.HttpStatusCode status, object body)
    {
        return new HttpResponseMessage(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
    }
}
