/*
 * Builds a SecureString from plain test text by appending it one character at a time.
 */
using System.Security;

namespace CommunicationSettings.Security.Tests
{
    internal static class Secrets
    {
        internal static SecureString Of(string text)
        {
            var secret = new SecureString();
            foreach (char c in text)
            {
                secret.AppendChar(c);
            }

            return secret;
        }
    }
}
