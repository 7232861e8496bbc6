using CommunityToolkit.Mvvm.ComponentModel;

using ExchangeOnlineUtilityWPFGUI.Models;

using BrinoRia;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels;

public partial class BaseViewModel : ObservableObject
{
    /// <summary>
    /// One log file for the whole program.
    /// </summary>
    private static readonly Logger logger = new("ExchangeOnlineUtility");

    /// <summary>
    /// The model the view model shows or edits; set through SetModelInstance.
    /// </summary>
    [ObservableProperty] private BaseModel modelInstance;

    public Logger Logger => logger;

    /// <summary>
    /// Identifiers of the DialogHosts in the views: the main window's, and the two of the
    /// registered users view (its dialogs, and errors raised while one of them is open).
    /// </summary>
    public string DialogIdentifier => "MainDialog";
    public string UserDialogIdentifier => "UserDialog";
    public string ErrorUserDialogIdentifier => "ErrorUserDialog";

    public virtual void SetModelInstance(BaseModel model)
    {
        this.ModelInstance = model;
    }
}
