/*
 * Request message whose reply is a TokenInfo for the active token.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Tokens.Models.Messages.Internal
{
    public class GetActiveTokenRequest : RequestMessage<TokenInfo>
    {
    }
}
