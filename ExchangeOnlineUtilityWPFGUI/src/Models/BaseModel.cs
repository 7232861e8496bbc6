/*
 * Base model that gives every derived model an Id and data-annotation validation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ExchangeOnlineUtilityWPFGUI.Models;

public class BaseModel : ObservableValidator
{
    public int Id { get; set; }
}
