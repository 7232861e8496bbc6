// Stand-in: the access tokens that the sign-in stand-in issues and the mail stand-ins check.
// A token says which user it is for and until when; it is not signed.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace ExchangeOnline;

public static class AccessTokens
{
    private const string Prefix = "eo-standin.";

    public static string Issue(string user, DateTimeOffset expires)
    {
        string body = user + "\n" + expires.ToUnixTimeSeconds() + "\n" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        return Prefix + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(body));
    }

    /// <summary>True when the token is one of ours, for user, and not expired.</summary>
    public static bool IsValidFor(string token, string user)
    {
        if (token == null || !token.StartsWith(Prefix)) return false;
        try
        {
            string[] parts = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(token.AsSpan(Prefix.Length))).Split('\n');
            return parts.Length == 3 && string.Equals(parts[0], user, StringComparison.OrdinalIgnoreCase)
                && DateTimeOffset.FromUnixTimeSeconds(long.Parse(parts[1])) > DateTimeOffset.UtcNow;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
