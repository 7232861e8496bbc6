/*
 * Recipient that stores the latest NavigationModel it receives in the NavigationModel observable
 * property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using ExchangeOnlineUtilityWPFGUI.Models;

namespace ExchangeOnlineUtilityWPFGUI.Messenger;

public partial class NavigationReceiver : ObservableRecipient
{
    [ObservableProperty]
    private NavigationModel? navigationModel;

    protected override void OnActivated()
    {
        // Registration happens only once the recipient is activated, so earlier messages are not
        // received.
        Messenger.Register<NavigationReceiver, NavigationChangedMessage>(this, (r, m) =>
        {
            r.NavigationModel = m.Value;
        });
    }
}
