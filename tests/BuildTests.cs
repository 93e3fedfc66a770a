/*
 * Checks that TokenManager, started over a SoftHSM token, chooses the implementation class by ATR
 * entry. With the standard entry, the single token found must be a SoftToken carrying the serial
 * number that softhsm2-util reported. Two masks then show whether an ATR differing in one byte
 * still selects the class.
 */
using System.Linq;
using Tokens.Implementations;
using Xunit;

namespace Tokens.Tests
{
    public class BuildTests
    {
        [Fact]
        public void GetAvailableTokensFindsTheSoftHsmTokenAsSoftToken()
        {
            string serial = Hsm.CreateTokens("Identification and Signature").Single();
            var tokens = Hsm.Start(Hsm.SoftTokenEntry).GetAvailableTokens();
            var token = Assert.IsType<SoftToken>(Assert.Single(tokens));
            Assert.Equal(serial, token.GetSerialNumber());
        }

        [Theory]
        // The first byte differs from SoftToken.ATR only in bits the mask hides.
        [InlineData("FF02030405060708090A0B0C0D0E0F;00FFFFFFFFFFFFFFFFFFFFFFFFFFFF", true)]
        // The last byte differs under the mask.
        [InlineData("0102030405060708090A0B0C0D0E0E;FFFFFFFFFFFFFFFFFFFFFFFFFFFFFF", false)]
        public void TheAtrMaskDecidesWhichClassIsSelected(string atrAndMask, bool selected)
        {
            Hsm.CreateTokens("Identification and Signature");
            var tokens = Hsm.Start(atrAndMask + ";Tokens.Implementations.SoftToken").GetAvailableTokens();
            // When the class is selected, exactly one token is expected; otherwise none, so an ATR
            // matching no entry yields no token at all.
            Assert.Equal(selected ? 1 : 0, tokens.Count);
        }
    }
}
