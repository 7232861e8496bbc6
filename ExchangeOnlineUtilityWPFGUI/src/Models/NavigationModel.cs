/*
 * Holds the command for the next navigation step.
 */
namespace ExchangeOnlineUtilityWPFGUI.Models;

public class NavigationModel
{
    public NavigationCommandModel? NextCommand { get; set; }
}
