/*
 * Checks that CardBytesFromString takes hex pairs from the right end, lowest byte first, and pads
 * to eight bytes: for "1A2B3", "B3" gives 0xB3, "A2" gives 0xA2 and the lone "1" gives 0x01.
 */
using System.Xml;
using APS400.BaseTypes;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Job 30: card codes parsed from their hex strings.
    /// </summary>
    public class BaseTypesTests
    {
        [Fact]
        public void CardBytesAreTakenFromTheRightTwoDigitsAByte()
        {
            Assert.Equal(new byte[] { 0xB3, 0xA2, 0x01, 0, 0, 0, 0, 0 }, APS400BaseTypes.CardBytesFromString("1A2B3"));
            Assert.Equal(new byte[] { 0xEF, 0xCD, 0xAB, 0x89, 0x67, 0x45, 0x23, 0x01 }, APS400BaseTypes.CardBytesFromString("0123456789ABCDEF"));
        }
    }
}
