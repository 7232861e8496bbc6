using ExchangeOnlineUtilityWPFGUI.ViewModels;

using System.Windows;
using System.Windows.Controls;

namespace ExchangeOnlineUtilityWPFGUI.Views;

/// <summary>
/// A PasswordBox cannot be bound, so the password is copied to and from the view model here.
/// </summary>
public partial class AddServerView : UserControl
{
    public AddServerView()
    {
        InitializeComponent();
        this.DataContextChanged += (_, _) => this.Password.Password = (this.DataContext as AddServerViewModel)?.CertificatePassword ?? string.Empty;
    }

    private void Password_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is AddServerViewModel viewModel)
            viewModel.CertificatePassword = this.Password.Password;
    }
}
