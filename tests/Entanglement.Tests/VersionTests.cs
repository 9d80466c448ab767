/*
 * Checks that the build tag is the protocol revision, a colon and 16 lowercase hex digits of the
 * build id, and that it parses back to both values. It also checks that malformed tags are
 * rejected.
 */
using Xunit;

namespace Entanglement.Tests
{
    public class VersionTests
    {
        [Fact]
        public void BuildTagIsRevisionAndSixteenHexDigitsAndParsesBack()
        {
            string tag = EntanglementVersion.BuildTag;

            Assert.Matches("^19:[0-9a-f]{16}$", tag);
            Assert.True(EntanglementVersion.TryParseBuildTag(tag, out byte revision, out ulong build));
            Assert.Equal(EntanglementVersion.protocolRevision, revision);
            Assert.Equal(EntanglementVersion.BuildId, build);
        }

        /// <summary>
        /// Cases: null, empty, no separator, missing revision, a revision past a byte's range, and
        /// hex with a 0x prefix.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("19")]
        [InlineData(":00000000000000ff")]
        [InlineData("256:00000000000000ff")]
        [InlineData("19:0xff")]
        public void MalformedBuildTagsAreRejected(string tag)
        {
            Assert.False(EntanglementVersion.TryParseBuildTag(tag, out _, out _));
        }
    }
}
