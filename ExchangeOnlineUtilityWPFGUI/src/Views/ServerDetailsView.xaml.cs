/*
 * Loads the server-details view's XAML layout; it has no other logic.
 */
using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views;

public partial class ServerDetailsView : UserControl
{
    public ServerDetailsView()
    {
        InitializeComponent();
    }
}
