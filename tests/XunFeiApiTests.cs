/*
 * GetMD5 must give the standard lowercase hex digest of "abc", and an empty string for empty
 * input.
 */
using Xunit;

namespace rennetec.Tests
{
    public class XunFeiApiTests
    {
        [Fact]
        public void GetMD5GivesLowercaseHexAndEmptyForEmpty()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", XunFeiApi.GetMD5("abc", true, true));
            Assert.Equal("", XunFeiApi.GetMD5("", false, false));
        }
    }
}
