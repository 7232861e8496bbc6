/*
 * Holds a popup's text: SetDialog sets Title to dialogType.ToString() and Message to the text as
 * given.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels;

public partial class PopupDialogViewModel : BaseViewModel
{
    [ObservableProperty] private string title;
    [ObservableProperty] private string message;

    public void SetDialog(DialogType dialogType, string message)
    {
        this.Title = dialogType.ToString();
        this.Message = message;
    }
}
