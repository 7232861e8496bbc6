/*
 * Forwards a username to the authentication cache and returns its access token, either the cached
 * one or a refreshed one.
 */
using System.Threading.Tasks;

namespace BrinoRia
{
    internal static class MicrosoftPOP3Users
    {
        public async static Task<string> GetToken(string username)
        {
            return await MicrosoftAuthenticationCache.GetUserToken(username);
        }

        /// <summary>
        /// The mail client calls this only after an authentication failure, then retries
        /// authentication once.
        /// </summary>
        public static async Task<string> RefreshToken(string username)
        {
            return await MicrosoftAuthenticationCache.RefreshUserToken(username);
        }
    }
}
