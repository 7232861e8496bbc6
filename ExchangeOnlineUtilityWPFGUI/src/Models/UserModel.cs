/*
 * Validated user model. PIN is optional, while PINHash, the names and a well-formed email address
 * are required.
 */
using System.ComponentModel.DataAnnotations;

namespace ExchangeOnlineUtilityWPFGUI.Models;

public class UserModel : BaseModel
{
    [Required]
    [EmailAddress]
    public string EmailAddress { get; set; } = null!;

    [Required]
    public string FirstName { get; set; } = null!;
    [Required]
    public string LastName { get; set; } = null!;
    [Required]
    public string PINHash { get; set; } = null!;
    public string? PIN { get; set; }

    public bool IsSelected { get; set; } = false;

    /// <summary>
    /// Lists and text displays show the user by email address.
    /// </summary>
    public override string ToString()
    {
        return EmailAddress;
    }
}
