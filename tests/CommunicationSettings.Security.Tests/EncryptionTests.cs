/*
 * These tests check SafeString and SafeStringP12 encryption: the result is cached, P12 encryption
 * depends on the PROCESSOR_ARCHITECTURE environment variable, and native failures surface as
 * Win32Exception with their code.
 */
using System;
using System.ComponentModel;
using System.Text;
using Xunit;

namespace CommunicationSettings.Security.Tests
{
    public class EncryptionTests : IDisposable
    {
        private const string Architecture = "PROCESSOR_ARCHITECTURE";
        private readonly string m_Architecture = Environment.GetEnvironmentVariable(Architecture);

        /// <summary>
        /// xUnit disposes each test's instance, so the saved architecture value is restored and a
        /// test that changes it does not affect later tests.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Architecture, m_Architecture);
        }

        [Fact]
        public void SafeStringEncryptsOnceAndCaches()
        {
            var safe = new SafeString(Secrets.Of("s3cret"));

            byte[] encrypted = safe.Encrypt();

            Assert.NotEmpty(encrypted);
            Assert.NotEqual(Encoding.UTF8.GetBytes("s3cret"), encrypted);
            // Same checks reference identity: the second call must return the cached array, not a
            // fresh encryption.
            Assert.Same(encrypted, safe.Encrypt());
        }

        [Fact]
        public void SafeStringP12EncryptsOnlyOn64BitSystem()
        {
            Environment.SetEnvironmentVariable(Architecture, "AMD64");
            Assert.NotEmpty(new SafeStringP12(Secrets.Of("s3cret")).Encrypt());

            // Setting the variable to null removes it from the process.
            Environment.SetEnvironmentVariable(Architecture, null);
            var error = Assert.Throws<Win32Exception>(() => new SafeStringP12(Secrets.Of("s3cret")).Encrypt());
            Assert.Equal(-1, error.NativeErrorCode);
        }

        [Fact]
        public void HelperErrorIsThrown()
        {
            // The 240-character secret is expected to make the encryption fail with native code
            // 122.
            var safe = new SafeString(Secrets.Of(new string('x', 240)));

            var error = Assert.Throws<Win32Exception>(() => safe.Encrypt());
            Assert.Equal(122, error.NativeErrorCode);
        }
    }
}
