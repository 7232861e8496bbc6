/*
 * Messenger payload that carries a NavigationModel from NavigationSender to any registered
 * NavigationReceiver.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

using ExchangeOnlineUtilityWPFGUI.Models;

namespace ExchangeOnlineUtilityWPFGUI.Messenger;

public sealed class NavigationChangedMessage : ValueChangedMessage<NavigationModel>
{
    public NavigationChangedMessage(NavigationModel value) : base(value) { }
}
