namespace BrinoRia.Interfaces
{
    public interface IUserAuthenticator
    {
        Task<bool> Initialize();

        /// <summary>
        /// The result is never null; registrationStatus tells whether the sign-in succeeded.
        /// </summary>
        public Task<RegisteredUser> RegisterUser();

        public Task<bool> DeleteUsers(List<string> users);
    }
}
