/*
 * Kinds of dialog: a query or an error.
 */
namespace ExchangeOnlineUtilityWPFGUI.ViewModels;

public enum DialogType
{
    Query,
    Error
}
