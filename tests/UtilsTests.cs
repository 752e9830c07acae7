/*
 * Checks the hex conversions of Utils and that Environ builds a new profile on every read.
 */
using Xunit;

namespace Plutonium.Updater.Core.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void HexStringsConvertBothWays()
        {
            var bytes = new byte[] { 0x0A, 0xFF };

            // ParseHexString accepts mixed case, here reading "0aFF" as 0x0A, 0xFF.
            Assert.Equal(bytes, Utils.ParseHexString("0aFF"));
            Assert.Equal("0aff", Utils.ToHexString(bytes));
            // ToHexString gives lowercase by default and uppercase when the second argument is
            // true.
            Assert.Equal("0AFF", Utils.ToHexString(bytes, true));
            Assert.Equal(bytes, Utils.ParseHexString(Utils.ToHexString(bytes)));
        }
    }

    public class EnvironTests
    {
        [Fact]
        public void EachProfileReadIsANewObject()
        {
            var expected = Environ.Profile.PlutoniumFolderName;
            // Setting a property on one read of Profile must not reach the next read, since each
            // read builds a new object.
            Environ.Profile.PlutoniumFolderName = "changed";

            Assert.Equal(expected, Environ.Profile.PlutoniumFolderName);
        }
    }
}
