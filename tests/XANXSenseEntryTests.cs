/*
 * Checks StripLink on three links: it drops the kind prefix, drops the leading dot in "M:.Foo",
 * and leaves unprefixed names unchanged.
 */
using XANXSenseInternals;
using Xunit;

namespace XANXSenseInternals.Tests
{
    public class XANXSenseEntryTests
    {
        [Theory]
        [InlineData("T:Ns.Type", "Ns.Type")]
        [InlineData("M:.Foo", "Foo")]
        [InlineData("Ns.Type", "Ns.Type")]
        public void StripLink_DropsMemberKindPrefix(string link, string expected)
        {
            Assert.Equal(expected, new XANXSenseEntry().StripLink(link));
        }
    }
}
