/*
 * Thin pass-through that gets or force-refreshes a cached account's access token by username,
 * returning null when none can be obtained.
 */
using Microsoft.Identity.Client;
using System;
using System.Threading.Tasks;

namespace BrinoRia
{
    internal static class MicrosoftAuthorizedUsers
    {
        public static async Task<string?> GetToken(string username)
        {
            return await MicrosoftAuthenticationCache.GetUserToken(username);
        }
        public static async Task<string?> RefreshToken(string username)
        {
            return await MicrosoftAuthenticationCache.RefreshUserToken(username);
        }
    }
}
