using BrinoRia;
using BrinoRia.Interfaces;
using ExchangeOnline;

namespace ExchangeOnlineUtility.Tests;

/// <summary>
/// The one sign-in stand-in of the test process: MSAL's app is a static built once, so its hooks
/// are set here, before the first Initialize (tests initialize through Register), after TestEnvironment
/// has moved LocalApplicationData, which the library's statics read.
/// </summary>
internal static class MicrosoftAccounts
{
    public static readonly MicrosoftSignIn SignIn = new MicrosoftSignIn();

    static MicrosoftAccounts()
    {
        MicrosoftAuthenticationCache.HttpClientFactory = SignIn;
        MicrosoftAuthenticationCache.CustomWebUi = SignIn;
    }

    /// <summary>Signs the account in through UserAuthenticator, as the window does.</summary>
    public static async Task<RegisteredUser> Register(string email, string name)
    {
        var authenticator = new UserAuthenticator();
        await authenticator.Initialize();
        SignIn.AddAccount(email, name);
        SignIn.NextSignIn = email;
        return await authenticator.RegisterUser();
    }
}
