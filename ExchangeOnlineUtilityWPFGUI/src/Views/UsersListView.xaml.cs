/*
 * Loads the users-list view's XAML layout; it has no other logic.
 */
using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views;

public partial class UsersListView : UserControl
{
    public UsersListView()
    {
        InitializeComponent();
    }
}
