/*
 * Combines two child view models, both created directly in the constructor; creating it also
 * builds ServerDetailsViewModel, which loads or creates the server record.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels;
public partial class UsersListViewModel : BaseViewModel
{
    #region Members

    [ObservableProperty] private BaseViewModel registeredUsers;
    [ObservableProperty] private BaseViewModel serverDetails;

    #endregion

    #region Methods

    public UsersListViewModel()
    {
        this.RegisteredUsers = new RegisteredUsersViewModel();
        this.ServerDetails = new ServerDetailsViewModel();
    }

    #endregion

}
