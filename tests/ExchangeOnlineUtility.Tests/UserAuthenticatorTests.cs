/*
 * Each test registers through MicrosoftAccounts.Register and checks the returned user, its tokens,
 * deletion of the account and failed sign-ins. The token cache and SignIn are shared statics, so
 * every test uses its own address and resets any switch it sets.
 */
using BrinoRia;
using ExchangeOnline;
using Microsoft.Identity.Client;
using Xunit;

namespace ExchangeOnlineUtility.Tests;

public class UserAuthenticatorTests
{
    [Fact]
    public async Task RegisterUser_GivesEmailNamesAndPin_AndItsTokensRefresh()
    {
        var user = await MicrosoftAccounts.Register("alice@contoso.test", "Alice van Smith");

        Assert.True(user.registrationStatus);
        // "Alice van Smith" is split at the first space: "Alice" becomes the first name and "van
        // Smith" the last name.
        Assert.Equal(("alice@contoso.test", "Alice", "van Smith"), (user.email, user.firstName, user.lastName));
        // The PIN is exactly 16 characters, each an uppercase letter or a digit.
        Assert.Matches("^[A-Z0-9]{16}$", user.PIN);
        Assert.Equal(PINHash.Hash(user.PIN), user.hashPIN);
        string token = await MicrosoftAuthorizedUsers.GetToken(user.email);
        Assert.True(AccessTokens.IsValidFor(token, user.email));
        string refreshed = await MicrosoftAuthorizedUsers.RefreshToken(user.email);
        // A refresh must issue a new token that is still valid for the same user.
        Assert.NotEqual(token, refreshed);
        Assert.True(AccessTokens.IsValidFor(refreshed, user.email));
    }

    [Fact]
    public async Task DeleteUsers_RemovesTheAccount()
    {
        var user = await MicrosoftAccounts.Register("bob@contoso.test", "Bob");
        // A one-word name leaves the last name empty.
        Assert.Equal(("Bob", ""), (user.firstName, user.lastName));

        Assert.True(await new UserAuthenticator().DeleteUsers(new List<string> { user.email }));
        Assert.Null(await MicrosoftAuthorizedUsers.GetToken(user.email));
    }

    [Fact]
    public async Task RegisterUser_WithoutNameClaim_Fails()
    {
        // A null name claim makes registration fail, and the PIN is then "".
        var user = await MicrosoftAccounts.Register("noname@contoso.test", null);

        Assert.False(user.registrationStatus);
        Assert.Equal("", user.PIN);
    }

    [Fact]
    public async Task RegisterUser_RefusedSignIn_ThrowsMsalServiceException()
    {
        // Refuse lives on the shared SignIn object, so the finally block clears it for later
        // tests.
        MicrosoftAccounts.SignIn.Refuse = true;
        try
        {
            // MSAL throws MsalUiRequiredException for invalid_grant, an MsalServiceException.
            await Assert.ThrowsAnyAsync<MsalServiceException>(() => MicrosoftAccounts.Register("carol@contoso.test", "Carol"));
        }
        finally
        {
            MicrosoftAccounts.SignIn.Refuse = false;
        }
    }
}
