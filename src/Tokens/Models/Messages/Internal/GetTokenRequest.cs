/*
 * Request message whose reply is a TokenInfo for the token named by TokenId.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Tokens.Models.Messages.Internal
{
    public class GetTokenRequest : RequestMessage<TokenInfo>
    {
        public string TokenId { get; set; }
    }
}
