/*
 * Loads the main window's XAML layout; it has no other logic.
 */
using System.Windows;

namespace ExchangeOnlineUtilityWPFGUI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
