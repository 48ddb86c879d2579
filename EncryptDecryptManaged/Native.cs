/*
 * Declares the native entry point that creates a self-signed certificate under the given key store
 * and subject names and returns its bytes, which are later opened with the same password.
 */
using System;
using System.Runtime.InteropServices;

namespace EncryptDecryptManaged
{
    class Native
    {
        /// <summary>
        /// On success the caller owns the block at certificateData, size bytes long; SslServer
        /// copies it, zeroes it and frees it with Marshal.FreeCoTaskMem.
        /// </summary>
        [DllImport( @"CryptoExtension.dll", EntryPoint="CreateSelfSignedCertificate", CharSet=CharSet.Unicode )]
        public static extern uint CreateSelfSignedCertificate( [MarshalAs(UnmanagedType.LPWStr)] string keyStoreName,
                                                               [MarshalAs(UnmanagedType.LPWStr)] string subjectName,
                                                               [MarshalAs(UnmanagedType.LPWStr)] string password,
                                                               out IntPtr certificateData,
                                                               out uint size );
    }
}
