namespace PrilaRio.DNAFusion {
    using System;

    /// <summary>
    /// A Wiegand card layout built from the masks of an ExtCardFormats row. Every mask has one
    /// character per bit of the frame, the first character for the first bit sent, which is the
    /// most significant bit of the frame value.
    /// CardMask: 'F' is a facility code bit and 'C' a card number bit, each most significant
    /// first; any other character is a bit that carries no data (a parity bit or a fixed 0).
    /// ParityMask1 to 3 are optional (null or empty) and are applied in that order, so a later
    /// mask may cover an earlier parity bit: 'E' or 'O' marks the bit that makes the bits marked
    /// '1', together with itself, even or odd; any other character is left out.
    /// Standard 26 bit: "PFFFFFFFFCCCCCCCCCCCCCCCCP", "E111111111111" followed by 13 '0', and
    /// 13 '0' followed by "111111111111O".
    /// </summary>
    public class CardFormat {
        private readonly string _cardMask;
        private readonly string[] _parityMasks;

        public CardFormat(string cardMask, string parityMask1, string parityMask2, string parityMask3) {
            _cardMask = cardMask ?? "";
            _parityMasks = new[] { parityMask1, parityMask2, parityMask3 };
        }

        public int BitCount => _cardMask.Length;

        /// <summary>
        /// The frame for a card number and facility code, parity bits set. Bits of either value
        /// that the mask has no room for are dropped.
        /// </summary>
        public ulong Encode(ulong cardNumber, ulong facility) {
            ulong frame = 0;
            int facilityBit = 0, cardBit = 0;
            for (int i = BitCount - 1; i >= 0; i--) {
                ulong bit = 0;
                if (_cardMask[i] == 'F')
                    bit = (facility >> facilityBit++) & 1;
                else if (_cardMask[i] == 'C')
                    bit = (cardNumber >> cardBit++) & 1;
                frame |= bit << (BitCount - 1 - i);
            }
            foreach (var mask in _parityMasks) {
                var position = ParityPosition(mask);
                if (position >= 0 && ParityBit(frame, mask, position) != Bit(frame, position))
                    frame ^= 1UL << (BitCount - 1 - position);
            }
            return frame;
        }

        /// <summary>
        /// Reads the card number and facility code out of a frame. Returns false when a parity
        /// bit does not match, though both values are read all the same.
        /// </summary>
        public bool Decode(ulong data, out ulong cardNumber, out ulong facility) {
            cardNumber = 0;
            facility = 0;
            for (int i = 0; i < BitCount; i++) {
                if (_cardMask[i] == 'F')
                    facility = (facility << 1) | Bit(data, i);
                else if (_cardMask[i] == 'C')
                    cardNumber = (cardNumber << 1) | Bit(data, i);
            }
            foreach (var mask in _parityMasks) {
                var position = ParityPosition(mask);
                if (position >= 0 && ParityBit(data, mask, position) != Bit(data, position))
                    return false;
            }
            return true;
        }

        private ulong Bit(ulong frame, int index) {
            return (frame >> (BitCount - 1 - index)) & 1;
        }

        private static int ParityPosition(string mask) {
            return string.IsNullOrEmpty(mask) ? -1 : mask.IndexOfAny(new[] { 'E', 'O' });
        }

        /// <summary>
        /// The value the parity bit at position must have for the bits that the mask covers.
        /// </summary>
        private ulong ParityBit(ulong frame, string mask, int position) {
            ulong ones = 0;
            for (int i = 0; i < mask.Length && i < BitCount; i++) {
                if (mask[i] == '1')
                    ones += Bit(frame, i);
            }
            return mask[position] == 'E' ? ones & 1 : (ones + 1) & 1;
        }
    }

    /// <summary>
    /// The name the live reporting decoder uses for a card layout; the logic is CardFormat's.
    /// </summary>
    public class CardEncoder : CardFormat {
        public CardEncoder(string cardMask, string parityMask1, string parityMask2, string parityMask3)
            : base(cardMask, parityMask1, parityMask2, parityMask3) {
        }
    }

    public static class CardEncoding {
        /// <summary>
        /// The Wiegand card number sent to the elevator system: the frame's bits left-aligned in
        /// 64 bits, the bit count in the low byte, as hex. "Generic Wiegand" reports carry the card
        /// in the same form.
        /// </summary>
        public static string EncodeJalvaroCard(ulong keyNumber, ulong facility, CardFormat format) {
            var frame = format.Encode(keyNumber, facility) << (64 - format.BitCount);
            return (frame | (uint)format.BitCount).ToString("X16");
        }
    }
}
