using CommunityToolkit.Mvvm.ComponentModel;

using ExchangeOnlineUtilityWPFGUI.Models;

using System.Collections.ObjectModel;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels;

/// <summary>
/// Lists the users about to be deleted; unticking one keeps it. The view closes the dialog with
/// true to delete and false to cancel.
/// </summary>
public partial class ConfirmDeleteViewModel : BaseViewModel
{
    [ObservableProperty] private ObservableCollection<UserModel> usersToDelete = new();

    public void SetUsersToDelete(ref ObservableCollection<UserModel> users)
    {
        this.UsersToDelete = users;
    }
}
