/*
 * Checks two helpers from the common library: Base32Encoding against standard base32 vectors in
 * both directions, and ProjectLink's rendering of a wizard URL from its base path, form id and
 * optional ids.
 */
using System;
using System.Text;
using Intelledox.Common;
using Xunit;

namespace Security.Tests
{
    public class CommonTests
    {
        [Theory]
        [InlineData("", "")]
        [InlineData("f", "MY======")]
        [InlineData("fo", "MZXQ====")]
        [InlineData("foo", "MZXW6===")]
        [InlineData("foob", "MZXW6YQ=")]
        [InlineData("fooba", "MZXW6YTB")]
        [InlineData("foobar", "MZXW6YTBOI======")]
        public void Base32MatchesRfc4648(string text, string base32)
        {
            Assert.Equal(base32, Base32Encoding.ToString(Encoding.ASCII.GetBytes(text)));
            Assert.Equal(text, Encoding.ASCII.GetString(Base32Encoding.ToBytes(base32)));
            // Decoding must also accept lower case and missing padding.
            Assert.Equal(text, Encoding.ASCII.GetString(Base32Encoding.ToBytes(base32.TrimEnd('=').ToLowerInvariant())));
        }

        [Fact]
        public void ProjectLinkNamesTheFormAndTheSetIds()
        {
            var form = Guid.NewGuid();
            var workflow = Guid.NewGuid();

            Assert.Equal("/wizard/" + form + "?buid=3&AnswerFileId=7",
                new ProjectLink("/", 3, form, CollectedNumberGuid: "", WorkflowID: null, ReferenceNumber: "", AnswerFileId: 7).ToString(""));
            Assert.Equal("http://host/app/wizard/" + form + "?buid=1&WorkflowId=" + workflow,
                new ProjectLink("http://host/app/", 1, form, CollectedNumberGuid: "", WorkflowID: workflow, ReferenceNumber: "").ToString(""));
        }
    }
}
