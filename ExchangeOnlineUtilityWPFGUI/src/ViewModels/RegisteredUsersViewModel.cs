/*
 * A WPF view model for a list of registered users kept in an entity service, with search
 * filtering, adding users through an authenticator sign-in, and deleting them after a confirmation
 * dialog. The constructor sets localized labels, starts the authenticator and the mail server's
 * client check, resolves services, then loads users into a CollectionViewSource. The search text
 * drives both FilteredUsers and the view's Filter handler, and selection changes re-evaluate
 * whether Delete can run. Adding or deleting a user ends with RefreshUsers, which replaces Users
 * and rebinds the view source.
 */
using AutoMapper;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeOnlineUtilityWPFGUI.Resources;
using BrinoRia;
using BrinoRia.Interfaces;
using ALMERIXData.Entities.Models;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Identity.Client;
using ALMERIXData.Service;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using LiteDB;
using System.Reflection.Metadata.Ecma335;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using ExchangeOnlineUtilityWPFGUI.Models;
using ExchangeOnlineUtilityWPFGUI.Converters;
using System.Net.Mail;
using System.Runtime.InteropServices;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels;

public partial class RegisteredUsersViewModel : BaseViewModel
{
    /// <summary>
    /// Order matters: labels are read from Strings after the culture refresh, and RefreshUsers runs
    /// last because ReloadUsers needs userService and mapper already assigned.
    /// </summary>
    public RegisteredUsersViewModel()
    {
        App.Current.RefreshCurrentCulture();
        RegisteredUsersView_GroupBox_RegisteredUsers_Header =
            Strings.RegisteredUsersView_GroupBox_RegisteredUsers_Header;
        RegisteredUsersView_Button_Add_Content
            = Strings.RegisteredUsersView_Button_Add_Content;
        RegisteredUsersView_Button_Delete_Content
            = Strings.RegisteredUsersView_Button_Delete_Content;
        RegisteredUsersView_TextBlock_SearchEmail_Text =
            Strings.RegisteredUsersView_TextBlock_SearchEmail_Text;
        InitializeLifetimeUserServices();
        userAuthenticator = App.Current.ServiceProvider.GetService(typeof(IUserAuthenticator)) as IUserAuthenticator;
        userService =
            App.Current.ServiceProvider?.
                GetService(typeof(IEntityService<User>)) as IEntityService<User>;
        mapper = App.Current.ServiceProvider?.GetService(typeof(IMapper)) as IMapper;

        RefreshUsers();
    }

    /// <summary>
    /// Being async void, this returns to the constructor at its first await, so users may load
    /// before Initialize completes, and the constructor cannot observe its exceptions.
    /// </summary>
    private async void InitializeLifetimeUserServices()
    {
        // Reinitialize the user authenticator and service per application lifetime
        await (App.Current.ServiceProvider?.
                   GetService(typeof(IUserAuthenticator)) as IUserAuthenticator)
               .Initialize();
        // A local resolved separately from the field; the delegate below captures this local, not
        // the field.
        var userService =
            App.Current.ServiceProvider?.
                GetService(typeof(IEntityService<User>)) as IEntityService<User>;

        // Accepts a login when some stored user's EmailAddress equals the username exactly
        // (ordinal, case-sensitive) and PINHash.Hash of the password equals that user's PINHash;
        // for example, "Ann@x" does not match a stored "ann@x".
        MailServer.AuthenticateClientHandler =
            delegate(string username, string password)
            {
                // All users are read on every call, so users added or deleted after startup are
                // taken into account.
                var users = userService.FindAll().ToList();
                foreach (var user in users)
                {
                    if (user.EmailAddress == username && PINHash.Hash(password) == user.PINHash)
                    {
                        return true;
                    }
                }

                return false;
            };
    }

    #region Public Methods

    /// <summary>
    /// ReloadUsers assigns a new collection to Users, so Source must be set again or the view would
    /// keep showing the old collection.
    /// </summary>
    private void RefreshUsers()
    {
        ReloadUsers();
        CollViewSource.Source = Users;
    }

    #endregion

    #region Binders

    /// <summary>
    /// Setting the filter attaches the Filter handler when text is present, refreshes the view, and
    /// re-evaluates DeleteUsers, since FilteredUsers and thus AreUsersSelected change with the
    /// text. Once attached, the handler stays after the text is cleared; with an empty filter
    /// FilteredUsers holds every user, so every item is accepted.
    /// </summary>
    public string SearchFilter
    {
        get => searchFilter;
        set
        {
            SetProperty(ref searchFilter, value);
            IsSearchFilterEmpty = string.IsNullOrEmpty(searchFilter);
            if (!string.IsNullOrEmpty(searchFilter))
            {
                AddFilter();
            }

            CollViewSource.View?.Refresh();
            DeleteUsersCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsSearchFilterEmpty
    {
        get => isSearchFilterEmpty;
        set => SetProperty(ref isSearchFilterEmpty, value);
    }

    /// <summary>
    /// Only users passing the search count, so a selected user hidden by the filter does not enable
    /// Delete.
    /// </summary>
    private bool AreUsersSelected => FilteredUsers.Any(u => u.IsSelected);

    #endregion

    #region Attributes

    /// <summary>
    /// Removing before adding keeps exactly one subscription however often the filter changes;
    /// removing a handler that is not attached does nothing.
    /// </summary>
    private void AddFilter()
    {
        CollViewSource.Filter -= Filter;
        CollViewSource.Filter += Filter;
    }

    /// <summary>
    /// An item is rejected when no filtered user matches it, where a match means each of the
    /// filtered user's non-empty EmailAddress, FirstName and LastName equals the item's. Example:
    /// filter "ann" over Ann Lee and Bob Ray leaves FilteredUsers = {Ann}; Bob differs from Ann by
    /// email, so Bob is hidden.
    /// </summary>
    private void Filter(object sender, FilterEventArgs e)
    {
        if (e.Item is not UserModel user ||
            FilteredUsers.All(
                u =>
                    !((string.IsNullOrEmpty(u.EmailAddress) || u.EmailAddress.Equals(user.EmailAddress)) &&
                      (string.IsNullOrEmpty(u.FirstName) || u.FirstName.Equals(user.FirstName))) ||
                    !string.IsNullOrEmpty(u.LastName) && !u.LastName.Equals(user.LastName)))
        {
            e.Accepted = false;
        }
    }

    /// <summary>
    /// Rebuilt on every access: a user passes when the filter text occurs, case-insensitively, in
    /// any non-empty email, first or last name; "LEE" matches LastName "Lee". A null or empty
    /// filter passes everyone.
    /// </summary>
    public List<UserModel> FilteredUsers =>
        Users.Where(u =>
        {
            if (string.IsNullOrEmpty(SearchFilter)) return true;

            return !string.IsNullOrEmpty(u.EmailAddress) &&
                   u.EmailAddress.ToLowerInvariant().Contains(SearchFilter.ToLowerInvariant()) ||
                   !string.IsNullOrEmpty(u.FirstName) &&
                   u.FirstName.ToLowerInvariant().Contains(SearchFilter.ToLowerInvariant()) ||
                   !string.IsNullOrEmpty(u.LastName) &&
                   u.LastName.ToLowerInvariant().Contains(SearchFilter.ToLowerInvariant());
        }).ToList();

    #endregion

    #region ICommands

    /// <summary>
    /// Nothing in this class watches IsSelected, so a selection change must call this to
    /// re-evaluate CanDeleteUsers.
    /// </summary>
    [RelayCommand]
    public void UserSelected()
    {
        DeleteUsersCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanDeleteUsers))]
    public async Task DeleteUsers()
    {
        // The cast holds because RefreshUsers always sets Source to the Users collection.
        var userModels = ((ObservableCollection<UserModel>)CollViewSource.Source)
            .Where(u => u.IsSelected.Equals(true)).ToList();

        // Nothing happens when filtered users exist but none is selected, or when no user at all
        // is selected.
        if (FilteredUsers.Count > 0 && !FilteredUsers.Any(u => u.IsSelected.Equals(true)) ||
            userModels.Count <= 0)
        {
            return;
        }

        // Only selected users that pass the search are offered for deletion; selected users hidden
        // by the filter are left alone.
        var usersToDelete = new ObservableCollection<UserModel>(
            FilteredUsers.Where(u => u.IsSelected.Equals(true)));

        // Save the selection state of the users for reset on cancelation
        var unselectedUsers = new Dictionary<int, bool>();
        unselectedUsers.Clear();
        foreach (var user in usersToDelete)
        {
            // Every stored value is true here, since only selected users are in the list; these
            // are written back when the dialog is not confirmed.
            unselectedUsers[user.Id] = user.IsSelected;
        }

        var confirmDeleteViewModel =
            App.Current.ServiceProvider?.GetRequiredService<ConfirmDeleteViewModel>();
        // The collection holds the same UserModel objects as Users, so any IsSelected change made
        // through the dialog also shows in the list.
        confirmDeleteViewModel.SetUsersToDelete(ref usersToDelete);

        var confirmResult =
            await DialogHost.Show(confirmDeleteViewModel, "DeleteUserDialogManager");

        // Only a boolean true result confirms; null, false or any other value takes the restore
        // branch.
        if (confirmResult is bool && (bool)confirmResult)
        {
            // remove selected users
            confirmDeleteViewModel.UsersToDelete.Where(u => u.IsSelected.Equals(true))
                .ToList()
                .ForEach(
                    u =>
                    {
                        userService?.Delete(u.Id);
                    });
            // The deleted users' accounts leave the token cache too.
            await userAuthenticator.DeleteUsers(confirmDeleteViewModel.UsersToDelete
                .Where(u => u.IsSelected.Equals(true)).Select(u => u.EmailAddress).ToList());

            RefreshUsers();
        }
        // reset unselected users
        else
        {
            foreach (var user in usersToDelete)
            {
                if (unselectedUsers.ContainsKey(user.Id))
                {
                    user.IsSelected = unselectedUsers[user.Id];
                }
            }
        }
    }

    private bool CanDeleteUsers()
    {
        return AreUsersSelected;
    }

    /// <summary>
    /// AllowConcurrentExecutions lets the command start again while an earlier run is still
    /// awaiting, and CanAddUser keeps it enabled.
    /// </summary>
    [RelayCommand(
        CanExecute = nameof(CanAddUser),
        AllowConcurrentExecutions = true)]
    public async Task AddUser()
    {
        App.Current.RefreshCurrentCulture();
        try
        {
            // Sign-in failures surface as MSAL exceptions, handled by the catch blocks below.
            RegisteredUser registeredUser = await userAuthenticator.RegisterUser();
            var newUser = mapper.Map<UserModel>(registeredUser);

            AddUserViewModel? addUserViewModel =
                App.Current.ServiceProvider?.GetRequiredService<AddUserViewModel>();
            if (addUserViewModel is null)
            {
                Logger.LogError(Strings.ErrorInApplication_ResourceNotFound);
                var popupDialogViewModel =
                    App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
                popupDialogViewModel.SetDialog(DialogType.Error,
                    Strings.ErrorInApplication_ResourceNotFound);
                await DialogHost.Show(popupDialogViewModel, UserDialogIdentifier);
            }

            // An empty email stores nothing and opens no dialog; control reaches the final
            // RefreshUsers.
            if (!string.IsNullOrEmpty(newUser.EmailAddress))
            {
                // Brings the main window to the front before any dialog is shown on it.
                GlobalActivate(Application.Current.MainWindow);
                // The duplicate test is exact and case-sensitive, so "Ann@x" and "ann@x" count as
                // different users.
                if (
                    Users.ToList().Any(
                        u => u.EmailAddress.Equals(newUser.EmailAddress)))
                {
                    Logger.LogError(
                        string.Format(Strings.PopupDialog_TextBox_EmailAlreadyExists_Text,
                            newUser.EmailAddress));
                    var popupDialogViewModel =
                        App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
                    popupDialogViewModel.SetDialog(DialogType.Error,
                        string.Format(Strings.PopupDialog_TextBox_EmailAlreadyExists_Text,
                            newUser.EmailAddress));
                    await DialogHost.Show(popupDialogViewModel, UserDialogIdentifier);
                    return;
                }

                // The user is stored before the add dialog opens, so the record exists whatever
                // that dialog returns, and Users is reloaded so that a concurrent run sees it.
                userService?.Insert(mapper.Map<User>(newUser));
                RefreshUsers();

                addUserViewModel.SetModelInstance(newUser);
                await DialogHost.Show(addUserViewModel, UserDialogIdentifier);
            }
        }
        catch (MsalServiceException ex)
        {
            Logger.LogException(ex);
            var popupDialogViewModel =
                App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
            // A service error whose message contains "Invalid resource" gets the permission
            // message; any other service error gets the not-in-domain message.
            string errorMessage = ex.Message.Contains("Invalid resource")
                ? Strings.PopupDialog_TextBox_ErrorUserDoesNotHavePermission_Text
                : Strings.PopupDialog_TextBox_ErrorUserIsNotInDomain_Text;
            popupDialogViewModel.SetDialog(DialogType.Error, errorMessage);
            await DialogHost.Show(popupDialogViewModel, ErrorUserDialogIdentifier);
        }
        catch (MsalClientException ex)
        {
            Logger.LogException(ex);
            var popupDialogViewModel =
                App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
            // A cancelled sign-in gets a localized message; other client errors show MSAL's own
            // message.
            string errorMessage = ex.Message.Contains("User canceled authentication")
                ? Strings.PopupDialog_TextBox_ErrorUserCanceledAuthentication_Text
                : ex.Message;
            popupDialogViewModel.SetDialog(DialogType.Error, errorMessage);
            await DialogHost.Show(popupDialogViewModel, ErrorUserDialogIdentifier);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            var popupDialogViewModel =
                App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
            popupDialogViewModel.SetDialog(DialogType.Error, ex.Message);
            await DialogHost.Show(popupDialogViewModel, ErrorUserDialogIdentifier);
        }

        // Runs after success and after every handled error, but not after the duplicate-email
        // return.
        RefreshUsers();
    }

    private bool CanAddUser()
    {
        return true;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Replaces Users with a new collection mapped from every stored entity; on failure Users keeps
    /// its previous content.
    /// </summary>
    private void ReloadUsers()
    {
        if (userService == null) return;

        try
        {
            Users = mapper.Map<List<UserModel>>(userService.FindAll().ToList()).ToObservableCollection();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            var popupDialogViewModel =
                App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
            popupDialogViewModel.SetDialog(DialogType.Error, ex.Message);
            // Not awaited, since this method is synchronous; it returns while the error dialog is
            // still open.
            DialogHost.Show(popupDialogViewModel, DialogIdentifier);
        }
    }

    [DllImport("user32.dll")]
    // ReSharper disable once InconsistentNaming
    static extern bool AttachThreadInput(uint idAttach,
                                         uint idAttachTo,
                                         bool fAttach);

    [DllImport("kernel32.dll")]
    // ReSharper disable once InconsistentNaming
    static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    // ReSharper disable once InconsistentNaming
    static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// The return value, a thread ID, is declared as IntPtr and cast to uint by GlobalActivate;
    /// passing IntPtr.Zero means no process ID is written.
    /// </summary>
    [DllImport("user32.dll")]
    // ReSharper disable once InconsistentNaming
    static extern IntPtr GetWindowThreadProcessId(IntPtr hWnd,
                                                  IntPtr ProcessId);

    /// <summary>
    /// Windows limits which thread may move a window to the foreground, so this thread's input is
    /// attached to the foreground window's thread around Show and Activate and detached again
    /// afterwards.
    /// </summary>
    public void GlobalActivate(Window w)
    {
        // Get the thread ID of this window
        var interopHelper = new WindowInteropHelper(w);
        var thisWindowThreadId = GetWindowThreadProcessId(interopHelper.Handle,
            IntPtr.Zero);

        // Get the thread ID of the foreground window
        var currentForegroundWindow = GetForegroundWindow();
        var currentForegroundWindowThreadId = GetWindowThreadProcessId(currentForegroundWindow,
            IntPtr.Zero);

        // Attach this window's thread to the current window's thread
        AttachThreadInput((uint)currentForegroundWindowThreadId,
            (uint)thisWindowThreadId, true);

        // Set the window state on this window
        if (w.WindowState == WindowState.Minimized)
        {
            // A minimized window is restored first so it is visible once activated.
            w.WindowState = WindowState.Normal;
        }

        // Show and activate the window
        w.Show();
        w.Activate();

        // Detach this window's thread from the current window's thread
        AttachThreadInput((uint)currentForegroundWindowThreadId,
            (uint)thisWindowThreadId, false);
    }

    #endregion

    #region Observables

    /// <summary>
    /// The toolkit generates public properties such as
    /// RegisteredUsersView_GroupBox_RegisteredUsers_Header that raise PropertyChanged for the
    /// view's bindings.
    /// </summary>
    [ObservableProperty]
    private string registeredUsersView_GroupBox_RegisteredUsers_Header;
    [ObservableProperty]
    private string registeredUsersView_Button_Add_Content;
    [ObservableProperty]
    private string registeredUsersView_Button_Delete_Content;
    [ObservableProperty]
    private string registeredUsersView_TextBlock_SearchEmail_Text;
    [ObservableProperty]
    private CollectionViewSource collViewSource = new();
    /// <summary>
    /// Replaced wholesale by ReloadUsers rather than edited in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<UserModel> users = new();

    #endregion

    #region Attributes

    /// <summary>
    /// Starts true because the search text starts null.
    /// </summary>
    private bool isSearchFilterEmpty = true;
    private IUserAuthenticator userAuthenticator;
    private IEntityService<User> userService;
    public readonly IMapper mapper;
    /// <summary>
    /// Null until first set; every check treats null like an empty filter.
    /// </summary>
    private string searchFilter;

    #endregion
}
