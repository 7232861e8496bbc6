/*
 * One navigation step, naming the target view model type and an optional model to pass it.
 */
using System;

namespace ExchangeOnlineUtilityWPFGUI.Models;

public class NavigationCommandModel
{
    public bool CanExecute { get; set; }
    public Type? ViewModel { get; set; }
    /// <summary>
    /// Null when no ViewModel type is set.
    /// </summary>
    public string? ViewModelName { get => ViewModel?.Name; }
    public BaseModel? ModelInstance { get; set; }
    public bool IsHidden { get; set; }
}
