/*
 * Loads the registered-users view's XAML layout; it has no other logic.
 */
using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views;

public partial class RegisteredUsersView : UserControl
{
    public RegisteredUsersView()
    {
        InitializeComponent();
    }
}
