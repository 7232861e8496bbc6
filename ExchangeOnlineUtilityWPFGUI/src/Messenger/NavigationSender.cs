using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using ExchangeOnlineUtilityWPFGUI.Models;

namespace ExchangeOnlineUtilityWPFGUI.Messenger;

public class NavigationSender : ObservableRecipient
{
    /// <summary>
    /// Sends a NavigationChangedMessage
    /// </summary>
    /// <param name="navigationModel"></param>
    public void SendNavigationChangeMessage(NavigationModel navigationModel)
    {
        // Only recipients that are active on this same Messenger instance receive the message.
        Messenger.Send(new NavigationChangedMessage(navigationModel));
    }
}
