/*
 * Holds the outcome of registering one user: whether registration succeeded, the account's email
 * and names, and a PIN with its hash; the constructor sets every string empty.
 */
namespace BrinoRia.Interfaces
{
    /// <summary>
    /// Struct for a registered user
    /// </summary>
	public struct RegisteredUser
	{
        public bool registrationStatus;
        public string email;
        public string firstName;
        public string lastName;
        public string PIN;
        public string hashPIN;

        public RegisteredUser()
		{
			registrationStatus = false;
			email = string.Empty;
			firstName = string.Empty;
			lastName = string.Empty;
			PIN = string.Empty;
			hashPIN = string.Empty;
        }
	}
}
