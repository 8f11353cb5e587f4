using Xunit;

namespace Tests
{
    public class MD5Tests
    {
        // The test suite of RFC 1321; the last string is 80 characters long and spans two blocks.
        [Theory]
        [InlineData("", "D41D8CD98F00B204E9800998ECF8427E")]
        [InlineData("abc", "900150983CD24FB0D6963F7D28E17F72")]
        [InlineData("message digest", "F96B697D7CB7938D525A2F31AAF161D0")]
        [InlineData("12345678901234567890123456789012345678901234567890123456789012345678901234567890", "57EDF4A22BE3C955AC49DA2E2107B67A")]
        public void FingerPrintIsTheDigestOfTheValue(string value, string fingerPrint)
        {
            Assert.Equal(fingerPrint, new MD5.MD5 { Value = value }.FingerPrint);
        }
    }
}
