/*
 * Keeps one MSAL public client for Microsoft accounts, with its token cache persisted to a file
 * under local application data, protected where the platform allows and otherwise plain.
 * InitializeCache must run first, since it builds the client and registers the cache. The token,
 * delete and refresh methods check _app for null, but the interactive login and ReadUserAccounts
 * use it directly. AddUserToCache runs an interactive login, guarded by a shared timer that
 * cancels it, and returns the username and split display name. GetUserToken and RefreshUserToken
 * find a cached account by exact username and fetch a token silently.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Identity.Client.Extensions.Msal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Buffers;
using Extensions = Microsoft.Identity.Client.Extensions;

namespace BrinoRia
{
    internal static class MicrosoftAuthenticationCache
    {
        private static string APP_CLIENT_ID = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// The same scopes serve the interactive and the silent calls, so silent requests ask for
        /// what was consented; offline_access asks for a refresh token.
        /// </summary>
        private static readonly string[] AZURE_APP_SCOPE = new[] { "https://outlook.office.com/SMTP.Send", "https://outlook.office.com/POP.AccessAsUser.All", "offline_access" };
        private static string CACHE_FILENAME = "msal_cache.txt";
        private static string CACHE_DIRNAME = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\ExchangeConnectorUtility\\tokens";
        private static IPublicClientApplication _app = null;
        /// <summary>
        /// Replaced on each login and read by the timer handler, so the timer cancels the most
        /// recent login.
        /// </summary>
        private static CancellationTokenSource cancellationtoken = null;
        /// <summary>
        /// A single timer for the class, reused by every login.
        /// </summary>
        private static System.Timers.Timer cancellationtimer = new System.Timers.Timer();
        /// <summary>
        /// Set by InitializeCache to the helper that persists the client's UserTokenCache.
        /// </summary>
        private static MsalCacheHelper _cacheHelper;

        private static Logger _logger = new Logger("libMsAuthCache");

        /// <summary>
        /// Used only when set (the tests point MSAL's HTTP and browser at a stand-in); left null,
        /// MSAL talks to Microsoft.
        /// </summary>
        internal static IMsalHttpClientFactory HttpClientFactory = null;
        /// <summary>
        /// When set, the interactive login uses this UI in place of the system browser.
        /// </summary>
        internal static ICustomWebUi CustomWebUi = null;

        /// <summary>
        /// Null until InitializeCache completes.
        /// </summary>
        public static IPublicClientApplication App { get { return _app; } }

        public static async Task<bool> InitializeCache()
        {
            // Only the first call that registers the cache keeps the client; later calls return
            // true without doing anything. If the cache helper throws, _app stays null.
            if (_app == null)
            {
                // The "common" tenant accepts both work or school and personal Microsoft accounts.
                PublicClientApplicationBuilder appBuilder = PublicClientApplicationBuilder.Create(APP_CLIENT_ID)
                    .WithAuthority(AzureCloudInstance.AzurePublic, "common")
                    .WithRedirectUri("http://localhost");
                if (HttpClientFactory != null) appBuilder = appBuilder.WithHttpClientFactory(HttpClientFactory);
                IPublicClientApplication app = appBuilder.Build();
                _cacheHelper = await CreateCacheHelperAsync().ConfigureAwait(false);
                _cacheHelper.RegisterCache(app.UserTokenCache);
                _app = app;
            }
            return true;
        }

        public static async Task<(bool success, string email, string firstName, string lastName)> AddUserToCache()
        {
            // Requires InitializeCache first, because the login calls _app without a null check.
            return await MicrosoftInteractiveOauth2Login();
        }
        /// <summary>
        /// Returns false only when the client is not initialized; removing no accounts still
        /// returns true.
        /// </summary>
        public static async Task<bool> DeleteUsersFromCache(List<string> users)
        {
            if (_app != null)
            {
                var accounts = await _app.GetAccountsAsync();
                foreach (IAccount account in accounts)
                {
                    // Usernames are compared with default string equality, so the match is exact
                    // and case-sensitive.
                    if (users.Contains(account.Username)) await _app.RemoveAsync(account);
                }
                return true;
            }
            return false;
        }

        private static async Task<MsalCacheHelper> CreateCacheHelperAsync()
        {
            try
            {
                // Without WithUnprotectedFile, the cache file is stored with the platform's
                // protection.
                var storageProperties = new StorageCreationPropertiesBuilder(CACHE_FILENAME, CACHE_DIRNAME).Build();

                var helper = await MsalCacheHelper.CreateAsync(storageProperties).ConfigureAwait(false);

                // Throws MsalCachePersistenceException if protected storage cannot be written or
                // read back (on Linux CreateAsync already throws ArgumentNullException, as no
                // keyring is set up); either sends us to the fallback.
                helper.VerifyPersistence();
                return helper;
            }
            catch (Exception ex) when (ex is MsalCachePersistenceException || ex is ArgumentNullException)
            {
                _logger.LogException(ex);

                // The fallback uses its own file, msal_cache.txt.plain, so protected and
                // unprotected data never share a file.
                var storageProperties = new StorageCreationPropertiesBuilder(CACHE_FILENAME + ".plain", CACHE_DIRNAME).WithUnprotectedFile().Build();

                var helper = await MsalCacheHelper.CreateAsync(storageProperties).ConfigureAwait(false);

                // Nothing catches a failure here, so it reaches the caller of InitializeCache.
                helper.VerifyPersistence();
                return helper;
            }
        }
        private static async Task<(bool success, string email, string firstName, string lastName)> MicrosoftInteractiveOauth2Login()
        {
            string strusername;

            cancellationtoken = new CancellationTokenSource();

            // The handler is removed before it is added, so the timer holds it once however many
            // logins there are.
            cancellationtimer.Elapsed -= new ElapsedEventHandler(CancellationTimerElapsed);
            cancellationtimer.Elapsed += new ElapsedEventHandler(CancellationTimerElapsed);
            // 15 × 60 × 1000 = 900000 ms.
            cancellationtimer.Interval = (15 * 60 * 1000); //Cancel after 15 minutes of no activity
            cancellationtimer.Enabled = false;
            // With AutoReset false, the timer fires at most once per Start.
            cancellationtimer.AutoReset = false;
            // Started before ExecuteAsync, so the interval covers the whole time spent waiting on
            // the user.
            cancellationtimer.Start();

            AcquireTokenInteractiveParameterBuilder builder = _app.AcquireTokenInteractive(AZURE_APP_SCOPE);

            // SelectAccount shows the account picker, so another account can be added while one is
            // already signed in.
            builder = builder.WithPrompt(Prompt.SelectAccount);
            if (CustomWebUi != null) builder = builder.WithCustomWebUi(CustomWebUi);
            
            // When the timer fires, this token is cancelled and the interactive call is abandoned.
            AuthenticationResult result = await builder.ExecuteAsync(cancellationtoken.Token);

            // A result counts as a login only when it carries a claims principal; otherwise the
            // timer is stopped and failure is returned.
            if (result.ClaimsPrincipal != null)
            {
                cancellationtimer.Stop();
                ClaimsPrincipal principal = result.ClaimsPrincipal;
                if (principal != null)
                {
                    if (principal.Claims != null)
                    {
                        // The email returned is the account's Username, which cache lookups compare;
                        // first and last name come from the "name" claim. Without a "name" claim
                        // this reports failure even though tokens were obtained.
                        var name = principal.Claims.FirstOrDefault(claim => claim.Type == "name");
                        if (name != null)
                        {
                            strusername = result.Account.Username; //Authenticated and authorized account
                            // Splits at the first space into at most two parts, e.g. "First Middle
                            // Last" gives "First" and "Middle Last", and "First" gives "First" and
                            // "".
                            string[] names = name.Value.Split(' ', 2);
                            return new (true, strusername, names[0], names.Length > 1 ? names[1] : ""); //return true for login success, the username and the names
                        }
                    }
                }
            }
            else
            {
                cancellationtimer.Stop();
            }
            // On failure the email is "" and both names are null.
            return new (false, "", null, null); //return false for failure
        }
        /// <summary>
        /// Runs on a timer thread and cancels the shared source once, skipping it if it is already
        /// cancelled.
        /// </summary>
        private static void CancellationTimerElapsed(object sender, ElapsedEventArgs e)
        {
            cancellationtimer.Stop();
            if (cancellationtoken != null)
            {
                if (!cancellationtoken.IsCancellationRequested) cancellationtoken.Cancel();
            }
            return;
        }
        /// <summary>
        /// Returns null when the client is not initialized, when no cached account has exactly this
        /// username, or when silent acquisition throws (logged).
        /// </summary>
        public static async Task<string?> GetUserToken(string username)
        {
            string? accessToken = null;
            if (_app != null)
            {
                IEnumerable<IAccount> accounts = await _app.GetAccountsAsync();

                IAccount? requestedAccount = null;
                foreach (IAccount account in accounts)
                {
                    if (account.Username == username)
                    {
                        requestedAccount = account;
                        break;
                    }
                }
                if (requestedAccount != null)
                {
                    try
                    {
                        AcquireTokenSilentParameterBuilder builder = _app.AcquireTokenSilent(AZURE_APP_SCOPE, requestedAccount);
                        // MSAL returns a cached access token if one is still valid, and otherwise
                        // redeems the cached refresh token.
                        AuthenticationResult result = await builder.ExecuteAsync();
                        accessToken = result.AccessToken;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex);
                    }
                }
            }
            return accessToken;
        }

        /// <summary>
        /// Works like GetUserToken, but always asks for a new token instead of a cached one.
        /// </summary>
        public static async Task<string?> RefreshUserToken(string username)
        {
            string? accessToken = null;
            if (_app != null)
            {
                IEnumerable<IAccount> accounts = await _app.GetAccountsAsync();

                IAccount? requestedAccount = null;
                foreach (IAccount account in accounts)
                {
                    if (account.Username == username)
                    {
                        requestedAccount = account;
                        break;
                    }
                }
                if (requestedAccount != null)
                {
                    try
                    {
                        AcquireTokenSilentParameterBuilder builder = _app.AcquireTokenSilent(AZURE_APP_SCOPE, requestedAccount);
                        // Force refresh skips any cached access token and goes to the token
                        // endpoint with the refresh token.
                        builder = builder.WithForceRefresh(true);
                        AuthenticationResult result = await builder.ExecuteAsync();
                        accessToken = result.AccessToken;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex);
                    }
                }
            }
            return accessToken;
        }
        /// <summary>
        /// Opens the protected cache file directly, not the .plain fallback, and writes its raw
        /// contents to the console.
        /// </summary>
        public static void ReadUserTokenCacheData()
        {
            var storageProperties = new StorageCreationPropertiesBuilder(CACHE_FILENAME, CACHE_DIRNAME);

            Extensions.Msal.Storage storage = Extensions.Msal.Storage.Create(storageProperties.Build());

            byte[] data = storage.ReadData();

            // The stored bytes are decoded as UTF-8.
            Console.WriteLine(Encoding.UTF8.GetString(data));
        }
        /// <summary>
        /// Prints the username of each cached account and uses _app without a null check, so
        /// InitializeCache must have run.
        /// </summary>
        public static async void ReadUserAccounts()
        {
            var accounts = await _app.GetAccountsAsync();

            foreach (var account in accounts)
            {
                Console.WriteLine("Azure account registered: " + account.Username);
            }
        }
    }
}
