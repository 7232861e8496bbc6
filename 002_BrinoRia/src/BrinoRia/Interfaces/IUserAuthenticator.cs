namespace BrinoRia.Interfaces
{
    public interface IUserAuthenticator
    {
        Task<bool> Initialize();

        /// <summary>
        /// The result may be null, so callers must check it before use.
        /// </summary>
        public Task<RegisteredUser?> RegisterUser();

        public Task<bool> DeleteUsers(List<string> users);
    }
}
