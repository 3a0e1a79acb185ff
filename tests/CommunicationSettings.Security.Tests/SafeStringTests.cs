/*
 * These tests cover the shared behaviour of both wrappers. Already encrypted bytes are handed back
 * unchanged, only masked text and a length are exposed, and null input is refused by both
 * constructor overloads.
 */
using System;
using System.Security;
using Xunit;

namespace CommunicationSettings.Security.Tests
{
    public class SafeStringTests
    {
        [Fact]
        public void EncryptHandsBackBytesThatWereAlreadyEncrypted()
        {
            var encrypted = new byte[] { 1, 2, 3 };

            // Both wrappers must return the given array itself, without encrypting it again.
            Assert.Same(encrypted, new SafeString(encrypted).Encrypt());
            Assert.Same(encrypted, new SafeStringP12(encrypted).Encrypt());
        }

        [Fact]
        public void SecretIsShownOnlyMasked()
        {
            var safe = new SafeString(Secrets.Of("s3cret"));
            var empty = new SafeString(new SecureString());
            var p12 = new SafeStringP12(Secrets.Of("s3cret"));

            // The six-character secret is expected to show as "12345"; SafeString reports length 5
            // while SafeStringP12 reports 6.
            Assert.Equal("12345", safe.ToString());
            Assert.Equal(5, safe.Length);
            Assert.Equal(string.Empty, empty.ToString());
            Assert.Equal(0, empty.Length);
            Assert.Equal("12345", p12.ToString());
            Assert.Equal(6, p12.Length);
        }

        [Fact]
        public void NullArgumentsAreRefused()
        {
            // The casts pick the constructor overload, since a bare null would match both
            // SecureString and byte[].
            Assert.Throws<ArgumentNullException>(() => new SafeString((SecureString)null));
            Assert.Throws<ArgumentNullException>(() => new SafeString((byte[])null));
            Assert.Throws<ArgumentNullException>(() => new SafeStringP12((SecureString)null));
            Assert.Throws<ArgumentNullException>(() => new SafeStringP12((byte[])null));
        }
    }
}
