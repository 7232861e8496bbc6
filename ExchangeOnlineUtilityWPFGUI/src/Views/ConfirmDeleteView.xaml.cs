/*
 * Loads the delete-confirmation view's XAML layout; it has no other logic.
 */
using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views;

public partial class ConfirmDeleteView : UserControl
{
    public ConfirmDeleteView()
    {
        InitializeComponent();
    }
}
