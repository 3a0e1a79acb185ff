/*
 * Reads lines from standard input until it ends and copies each into a SecureString. Each line is
 * wrapped as a SafeString and a SafeStringP12, and one output line shows the masked text, the
 * length and the Base64 result of both encryptions.
 */
using System;
using System.ComponentModel;
using System.Security;
using CommunicationSettings.Security;

namespace EncryptSecret
{
    internal static class Program
    {
        private static void Main()
        {
            string line;
            // ReadLine returns null once input ends, which stops the loop.
            while ((line = Console.ReadLine()) != null)
            {
                var secret = new SecureString();
                foreach (char c in line)
                {
                    secret.AppendChar(c);
                }

                var safe = new SafeString(secret);
                var p12 = new SafeStringP12(secret);
                Console.WriteLine("{0} {1} {2} {3}", safe, safe.Length, Show(safe.Encrypt), Show(p12.Encrypt));
            }
        }

        /// <summary>
        /// Takes the encrypt method rather than its result, so a failing encryption raises inside
        /// the try and only that line's output changes.
        /// </summary>
        private static string Show(Func<byte[]> encrypt)
        {
            try
            {
                return Convert.ToBase64String(encrypt());
            }
            catch (Win32Exception e)
            {
                return e.Message;
            }
        }
    }
}
