namespace ExchangeOnlineUtilityWPFGUI.ViewModels;

/// <summary>
/// Shows the new user (a UserModel set through SetModelInstance) with the PIN the printer signs in
/// with; the PIN is shown only here and never stored.
/// </summary>
public class AddUserViewModel : BaseViewModel
{
}
