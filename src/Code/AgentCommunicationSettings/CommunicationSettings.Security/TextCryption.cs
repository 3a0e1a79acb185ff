/*
 * Turns secret text into encrypted byte arrays through a native helper library. SafeString and
 * SafeStringP12 each hold either a SecureString or bytes that are already encrypted. Their Encrypt
 * methods read the SecureString into a managed string, pass it to TextCryptor, and cache the
 * result. TextCryptor copies the UTF-8 text into fixed 256-byte unmanaged buffers. It then calls
 * the 32-bit or 64-bit native export, chosen by an environment variable, and copies back as many
 * output bytes as the native side reports.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.ComponentModel;

namespace CommunicationSettings.Security
{
    internal static class TextCryptor
    {
        /// <summary>
        /// Size of each unmanaged text and output buffer. If the UTF-8 encoding of the text is
        /// longer than this, GetBytes throws ArgumentException before any native call.
        /// </summary>
        private const int ArraySize = 256;

        /// <summary>
        /// The buffers are passed by ref, so the native side receives the address of each pointer
        /// variable rather than the buffer address itself.
        /// </summary>
        [DllImport("TextHelperWrapper.dll", EntryPoint = "cryptPlainToLcc_wrapped")]
        private static extern int CryptPlainToLcc([In] ref IntPtr inBuffer, int inBufferSize, [In] ref IntPtr localId, int localIdSize, [In] ref IntPtr outBuffer, [In, Out] IntPtr outSize);

        [DllImport("TextHelperWrapper64.dll", EntryPoint = "cryptPlainToLcc_wrapped")]
        private static extern int CryptPlainToLcc64([In] ref IntPtr inBuffer, int inBufferSize, [In] ref IntPtr localId, int localIdSize, [In] ref IntPtr outBuffer, [In, Out] IntPtr outSize);

        /// <summary>
        /// This export is declared only for the 64-bit library, so EncryptP12 cannot succeed on
        /// other systems.
        /// </summary>
        [DllImport("TextHelperWrapper64.dll", EntryPoint = "cryptPlainToP12_wrapped")]
        private static extern int CryptPlainToP12([In] ref IntPtr inBuffer, int inSize, [In] ref IntPtr outBuffer, [In, Out] IntPtr outSize);

        internal static byte[] Encrypt(string text)
        {
            var inOriginal = new byte[ArraySize];
            // The identifier is sent with a declared size of 0.
            var identifier = new byte[ArraySize];

            // inBufferSize is the real UTF-8 byte count; for example, "abc" gives 3. All 256 bytes
            // are still copied to native memory, with zeros after the text.
            int inBufferSize = System.Text.Encoding.UTF8.GetBytes(text, 0, text.Length, inOriginal, 0);

            IntPtr inPtr = Marshal.AllocHGlobal(ArraySize);
            IntPtr identifierPtr = Marshal.AllocHGlobal(ArraySize);
            IntPtr outputPtr = Marshal.AllocHGlobal(ArraySize);
            IntPtr outputSizePtr = Marshal.AllocHGlobal(sizeof(int));

            try
            {
                Marshal.Copy(inOriginal, 0, inPtr, ArraySize);
                Marshal.Copy(identifier, 0, identifierPtr, ArraySize);

                var hr = Is64BitSystem() ? CryptPlainToLcc64(ref inPtr, inBufferSize, ref identifierPtr, 0, ref outputPtr, outputSizePtr) : CryptPlainToLcc(ref inPtr, inBufferSize, ref identifierPtr, 0, ref outputPtr, outputSizePtr);

                // Any nonzero native return code is raised as a Win32Exception carrying that code.
                if (hr != 0)
                {
                    throw new Win32Exception(hr);
                }

                // The native call writes the output length as an int into outputSizePtr. That many
                // bytes are then read one by one from outputPtr.
                int size = Marshal.ReadInt32(outputSizePtr, 0);

                return Enumerable.Range(0, size).Select(i => Marshal.ReadByte(outputPtr, i)).ToArray();
            }
            finally
            {
                // The finally block frees all four unmanaged blocks, whether the native call
                // succeeded or an exception was thrown.
                Marshal.FreeHGlobal(inPtr);
                Marshal.FreeHGlobal(identifierPtr);
                Marshal.FreeHGlobal(outputPtr);
                Marshal.FreeHGlobal(outputSizePtr);
            }
        }

        internal static byte[] EncryptP12(string text)
        {
            var inOriginal = new byte[ArraySize];
            int inBufferSize = System.Text.Encoding.UTF8.GetBytes(text, 0, text.Length, inOriginal, 0);

            IntPtr inPtr = Marshal.AllocHGlobal(ArraySize);
            IntPtr outputPtr = Marshal.AllocHGlobal(ArraySize);
            IntPtr outputSizePtr = Marshal.AllocHGlobal(sizeof(int));

            try
            {
                Marshal.Copy(inOriginal, 0, inPtr, ArraySize);

                // When the system is not AMD64, hr is set to -1 without calling native code, so
                // the method throws Win32Exception(-1).
                int hr = Is64BitSystem() ? CryptPlainToP12(ref inPtr, inBufferSize, ref outputPtr, outputSizePtr) : -1;

                if (hr != 0)
                {
                    throw new Win32Exception(hr);
                }

                int size = Marshal.ReadInt32(outputSizePtr, 0);
                return Enumerable.Range(0, size).Select(i => Marshal.ReadByte(outputPtr, i)).ToArray();
            }
            finally
            {
                Marshal.FreeHGlobal(inPtr);
                Marshal.FreeHGlobal(outputPtr);
                Marshal.FreeHGlobal(outputSizePtr);
            }
        }

        /// <summary>
        /// Compares the exact string "AMD64". An unset variable (null) or any other value selects
        /// the 32-bit export in Encrypt.
        /// </summary>
        private static bool Is64BitSystem()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";
        }
    }

    public sealed class SafeString
    {
        /// <summary>
        /// Filled either by the byte[] constructor or lazily by Encrypt. m_SecureValue is null only
        /// when the object was built from bytes.
        /// </summary>
        private byte[] m_Encrypted;
        private readonly SecureString m_SecureValue;

        public SafeString() : this(new SecureString())
        {
        }

        public SafeString(SecureString secureString)
        {
            if (secureString == null)
                throw new ArgumentNullException("secureString");
            m_SecureValue = secureString;
        }

        public SafeString(byte[] encypted)
        {
            if (encypted == null)
            {
                throw new ArgumentNullException("encypted");
            }

            m_Encrypted = encypted;
        }

        /// <summary>
        /// Reports 5 for any non-empty value and 0 otherwise, never the real length. When the
        /// object was built from bytes, it checks the encrypted array instead.
        /// </summary>
        public int Length
        {
            get
            {
                if (m_SecureValue != null)
                {
                    if (m_SecureValue.Length != 0)
                    {
                        return 5;
                    }

                    return 0;
                }

                if (m_Encrypted != null && m_Encrypted.Any())
                {
                    return 5;
                }

                return 0;
            }
        }

        public byte[] Encrypt()
        {
            // The first call encrypts and stores the result. Later calls return the same array
            // instance, so changes made to the SecureString after that call are not reflected.
            return m_Encrypted ?? (m_Encrypted = EncryptCore());
        }

        /// <summary>
        /// Returns five characters, matching the 5 reported by Length, and never exposes the secret
        /// text.
        /// </summary>
        public override string ToString()
        {
            if (Length != 0)
            {
                return "12345";
            }

            return string.Empty;
        }

        private byte[] EncryptCore()
        {
            // Only reached while m_Encrypted is null, which means a SecureString constructor ran,
            // so m_SecureValue is non-null here.
            return TextCryptor.Encrypt(ConvertToString(m_SecureValue));
        }

        private static string ConvertToString(SecureString value)
        {
            IntPtr valuePtr = IntPtr.Zero;

            try
            {
                // The text is copied into unmanaged memory, which the finally block zeroes and
                // frees. The returned managed string still holds the text until it is collected.
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
    }

    public sealed class SafeStringP12
    {
        private byte[] m_Encrypted;
        private readonly SecureString m_SecureValue;

        public SafeStringP12() : this(new SecureString())
        {
        }

        public SafeStringP12(SecureString secureString)
        {
            if (secureString == null)
                throw new ArgumentNullException("secureString");
            m_SecureValue = secureString;
        }

        public SafeStringP12(byte[] encypted)
        {
            if (encypted == null)
            {
                throw new ArgumentNullException("encypted");
            }

            m_Encrypted = encypted;
        }

        /// <summary>
        /// Unlike SafeString, this returns the real character count. It returns 0 when the object
        /// was built from bytes, so ToString then gives an empty string.
        /// </summary>
        public int Length
        {
            get
            {
                if (m_SecureValue != null)
                {
                    return m_SecureValue.Length;
                }

                return 0;
            }
        }

        public byte[] Encrypt()
        {
            return m_Encrypted ?? (m_Encrypted = EncryptCore());
        }

        public override string ToString()
        {
            if (Length != 0)
            {
                return "12345";
            }

            return string.Empty;
        }

        private byte[] EncryptCore()
        {
            // Uses the P12 routine, which fails unless Is64BitSystem returns true.
            return TextCryptor.EncryptP12(ConvertToString(m_SecureValue));
        }

        private static string ConvertToString(SecureString value)
        {
            IntPtr valuePtr = IntPtr.Zero;

            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
    }
}
