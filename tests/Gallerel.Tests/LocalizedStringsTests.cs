/*
 * Checks how LocalizedStrings.GetServerMessage picks a text from a server error code, the API
 * method, the server's own message and an optional remote-wipe user list.
 */
using Gallerel.L10N.StringRepository;
using Gallerel.L10N.StringRepository.Resources.Common;
using Xunit;

namespace Gallerel.Tests
{
    public class LocalizedStringsTests
    {
        [Fact]
        public void ServerErrorTextIsPickedForCodeAndMethod()
        {
            // Init is called first in each test so the lookups have their tables.
            LocalizedStrings.Init();

            // A specific text exists for 3002 on this method, so the server's "raw" message is not
            // used.
            Assert.Equal("Name Conflict", LocalizedStrings.GetServerMessage(3002, "/v3/acfs/files/create", "raw", null));
        }

        // Fallbacks in order: key cut at the first '/', bare code (2011 goes to the activity view),
        // the server's own text, the generic text (null here); a remote-wipe list overrides the key.
        [Theory]
        [InlineData(3001, "/v3/acfs/files/copy", null, null, "Cannot copy to self or subfolder of the original source. Cannot update the attributes of a file in a deleted folder.", false)]
        [InlineData(2011, "/v3/acfs/files/purge", null, null, "This entity is already expunged", true)]
        [InlineData(-1, "/v3/acfs/files", "Server text", null, "Server text", false)]
        [InlineData(-1, "/v3/acfs/files", " ", null, null, false)]
        [InlineData(3002, "/v3/acfs/files/create", null, "user", "Access to the personal cabinet has been denied, please contact the administrator.", false)]
        public void ServerErrorLookupFallsBackInOrder(int code, string method, string serverMessage, string wipeUser, string expected, bool toActivity)
        {
            LocalizedStrings.Init();

            // A null wipeUser becomes a null list and a name becomes a one-element list.
            // addToActivity comes back true only for the 2011 row.
            var text = LocalizedStrings.GetServerMessage(code, method, serverMessage,
                wipeUser == null ? null : new[] { wipeUser }, out var addToActivity);

            Assert.NotNull(text);
            // A null expectation stands for the generic text. The " " row shows that a server
            // message of only whitespace does not count.
            Assert.Equal(expected ?? CommonResource.ServerError, text);
            Assert.Equal(toActivity, addToActivity);
        }
    }
}
