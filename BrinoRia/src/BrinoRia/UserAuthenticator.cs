using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BrinoRia.Interfaces;
using static BrinoRia.MicrosoftAuthenticationCache;

namespace BrinoRia
{
	/// <summary>
	/// UserAuthenticator class for registering users through Microsoft
	/// and adding users to the authentication cache
	/// </summary>
    public class UserAuthenticator : IUserAuthenticator
    {
		/// <summary>
		/// 16 characters from a 36-character set give about 82.7 bits (16 × log2 36).
		/// </summary>
		private const int PIN_PASSWORD_LENGTH = 16;

		/// <summary>
		/// UserAuthenticator constructor
		/// </summary>
        public UserAuthenticator()
        { }
		/// <summary>
		/// Initializes all users with MicrosoftAuthenticationCache
		/// </summary>
		/// <returns>Authentication Cache</returns>
		public async Task<bool> Initialize()
		{
			return await MicrosoftAuthenticationCache.InitializeCache();
		}
		/// <summary>
		/// Register a user with Microsoft
		/// </summary>
		/// <returns>RegisteredUser</returns>
		public async Task<RegisteredUser> RegisterUser()
		{
			RegisteredUser user = new RegisteredUser();
			(user.registrationStatus, user.email, user.firstName, user.lastName) = await MicrosoftAuthenticationCache.AddUserToCache();

			// On failed registration, PIN and hashPIN stay empty as set by RegisteredUser().
			if (user.registrationStatus)
			{
				(user.PIN, user.hashPIN) = CreateUser();
			}
			return user;

		}
		/// <summary>
		/// Delete users from Authentication Cache
		/// </summary>
		/// <param name="users"></param>
		/// <returns>User deletion status</returns>
		public async Task<bool> DeleteUsers(List<string> users)
		{
			return await MicrosoftAuthenticationCache.DeleteUsersFromCache(users);
		}
		/// <summary>
		/// The caller gets the plain PIN alongside its hash, which is 64 uppercase hex characters
		/// of the SHA-256 digest.
		/// </summary>
		private static (string PIN, string hashPIN) CreateUser()
		{
			// Create the plain text PIN.
			string plainTextPin = CreatePINPassword();
			// Hash the PIN.
			string hashedPIN = PINHash.Hash(plainTextPin);
			// Return PIN and hashed PIN for DB insertion
			return (plainTextPin, hashedPIN);
		}
		private static string CreatePINPassword()
		{
			const string legalChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			char[] chars = new char[PIN_PASSWORD_LENGTH];

			for (int i = 0; i < chars.Length; i++)
			{
				// GetInt32 draws uniformly from a cryptographic generator, so every character is
				// equally likely.
				chars[i] = legalChars[RandomNumberGenerator.GetInt32(legalChars.Length)];
			}

			return new String(chars);
		}
	}
}
