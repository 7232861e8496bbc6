/*
 * Loads the popup dialog view's XAML layout; it has no other logic.
 */
using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views;

public partial class PopupDialogView : UserControl
{
    public PopupDialogView()
    {
        InitializeComponent();
    }
}
