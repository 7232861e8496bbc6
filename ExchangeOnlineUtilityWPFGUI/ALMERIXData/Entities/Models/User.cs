namespace ALMERIXData.Entities.Models;

/// <summary>
/// A registered user as stored in the local database; the PIN itself is never stored.
/// </summary>
public class User
{
    public int Id { get; set; }
    public string EmailAddress { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string PINHash { get; set; }
}
