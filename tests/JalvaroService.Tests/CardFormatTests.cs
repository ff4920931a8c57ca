/*
 * Checks CardFormat, built here from four mask strings into two fixed formats. One test pins the
 * exact 26-bit frame for facility 1 and card 1. A theory sends a card number and facility through
 * Encode and back through Decode, then checks that Decode refuses the frame once any single bit is
 * flipped.
 */
using PrilaRio.DNAFusion;
using Xunit;

namespace JalvaroService.Tests
{
    public class CardFormatTests
    {
        internal static readonly CardFormat Standard26 = new CardFormat("PFFFFFFFFCCCCCCCCCCCCCCCCP",
            "E1111111111110000000000000", "0000000000000111111111111O", null);

        internal static readonly CardFormat Bits35 = new CardFormat("PPFFFFFFFFFFFFCCCCCCCCCCCCCCCCCCCCP",
            "0E110110110110110110110110110110110", "0110110110110110110110110110110110O", "O1111111111111111111111111111111111");

        [Fact]
        public void Standard26BitFrameHasItsParityBits()
        {
            // Facility 1, card 1: even parity over one set bit is 1, odd parity over one is 0.
            Assert.Equal(0x2020002UL, Standard26.Encode(1, 1));
        }

        [Theory]
        [InlineData(26, 12345UL, 42UL)]
        [InlineData(35, 654321UL, 1234UL)]
        public void CardNumberAndFacilityRoundTrip(int bits, ulong cardNumber, ulong facility)
        {
            // Any bit count other than 26 selects the 35-bit format, so each InlineData bit count
            // must match its format's length, which the loop below uses as its bound.
            var format = bits == 26 ? Standard26 : Bits35;
            var frame = format.Encode(cardNumber, facility);

            Assert.True(format.Decode(frame, out var decodedNumber, out var decodedFacility));
            Assert.Equal(cardNumber, decodedNumber);
            Assert.Equal(facility, decodedFacility);
            // Every one-bit corruption, from bit 0 up to bits-1, must make Decode return false.
            for (var bit = 0; bit < bits; bit++)
                Assert.False(format.Decode(frame ^ (1UL << bit), out _, out _));
        }
    }
}
