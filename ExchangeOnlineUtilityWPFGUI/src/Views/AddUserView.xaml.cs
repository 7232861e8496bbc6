/*
 * Loads the add-user view's XAML layout; it has no other logic.
 */
using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views;

public partial class AddUserView : UserControl
{
    public AddUserView()
    {
        InitializeComponent();
    }
}
