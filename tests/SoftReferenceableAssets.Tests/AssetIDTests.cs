/*
 * Checks AssetID's text form and order: ToString writes the four words as 32 lowercase hex digits
 * that TryParse reads back, TryParse refuses any other length or a non-hex digit, and CompareTo
 * ranks by the first word given.
 */
using Xunit;

namespace SoftReferenceableAssets.Tests
{
    public class AssetIDTests
    {
        [Fact]
        public void ToString_And_TryParse_GiveEachOtherBack()
        {
            AssetID id = new AssetID(0xdeadbeef, 0x1, 0x00abcdef, 0xffffffff);

            string hex = id.ToString();

            // Each word becomes eight digits, first word first, with leading zeros kept: 0x1 is
            // written 00000001.
            Assert.Equal("deadbeef0000000100abcdefffffffff", hex);
            Assert.True(AssetID.TryParse(hex, out AssetID parsed));
            Assert.Equal(id, parsed);
        }

        [Theory]
        [InlineData("deadbeef0000000100abcdefffffff")]
        [InlineData("deadbeef0000000100abcdefffffffff00")]
        [InlineData("deadbeef0000000100abcdefffffffzz")]
        public void TryParse_RefusesAWrongLengthOrANonHexDigit(string hex)
        {
            Assert.False(AssetID.TryParse(hex, out AssetID parsed));
            // A refused parse still sets the out value, to the default ID.
            Assert.Equal(default(AssetID), parsed);
        }

        [Fact]
        public void CompareTo_OrdersByTheMostSignificantWordFirst_AndAllZerosIsInvalid()
        {
            // The first word decides even though every later word is larger on the right.
            Assert.True(new AssetID(1, 0, 0, 0).CompareTo(new AssetID(0, 9, 9, 9)) > 0);
            Assert.True(new AssetID(1, 2, 3, 4).CompareTo(new AssetID(1, 2, 3, 5)) < 0);
            Assert.Equal(0, new AssetID(1, 2, 3, 4).CompareTo(new AssetID(1, 2, 3, 4)));
            Assert.False(new AssetID(0, 0, 0, 0).IsValid);
            Assert.True(new AssetID(0, 0, 0, 1).IsValid);
        }
    }
}
