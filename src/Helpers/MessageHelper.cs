/*
 * Wraps any value in the MVVM toolkit's value-changed message for sending through the messenger.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Core.Helpers;

public class MessageHelper<T> : ValueChangedMessage<T>
{
    public MessageHelper(T value) : base(value)
    {
    }
}
