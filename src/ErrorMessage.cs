/*
 * Messenger payload carrying an error text that MainPage shows in its error view.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace MatrixOnGo;

public class ErrorMessage : ValueChangedMessage<string>
{
    public ErrorMessage(string value) : base(value) { }
}
