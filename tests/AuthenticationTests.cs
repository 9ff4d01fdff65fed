/*
 * Checks that the membership provider accepts a valid user with the right password and refuses a
 * wrong password, a locked user and an unknown name. Also checks that IsNotNullAndNotEmpty refuses
 * null, empty and whitespace-only text.
 */
using Milerel.DataServices.Core.Authentication;
using Milerel.DataServices.Core.Utils;
using Xunit;

namespace Milerel.DataServices.Tests
{
    // Needs the stand-in database (stubs/db) loaded, as ./backend.sh test does.
    public class AuthenticationTests
    {
        [Fact]
        public void ValidateUserChecksPasswordAndUserFlags()
        {
            var provider = new MilerelMembershipProvider();

            Assert.True(provider.ValidateUser("alice", "secret"));
            Assert.False(provider.ValidateUser("bob", "wrong"));
            Assert.False(provider.ValidateUser("carol", "secret")); // locked
            Assert.False(provider.ValidateUser("nobody", "secret"));
        }

        [Fact]
        public void IsNotNullAndNotEmptyRefusesBlankText()
        {
            Assert.True("text".IsNotNullAndNotEmpty());
            Assert.False(((string)null).IsNotNullAndNotEmpty());
            Assert.False("".IsNotNullAndNotEmpty());
            // Whitespace alone counts as empty, not only the zero-length string.
            Assert.False(" \t".IsNotNullAndNotEmpty());
        }
    }
}
