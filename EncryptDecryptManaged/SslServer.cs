/*
 * Server side of the framed TLS channel: Connect listens on a port on all interfaces, waits up to
 * a timeout for one client, then stops listening and keeps the accepted connection. Encrypt then
 * runs the TLS server handshake, either with a certificate the caller supplies or with one built
 * by the native helper from random key store, subject and password strings. A connection from
 * Connect or Attach must exist before Encrypt, and on success the stream is stored in the base
 * class for Read and Write. Failures return SslStreamEncryptionErrors codes and leave their
 * details in the base class's last-error fields.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace EncryptDecryptManaged
{
    public class SslServer
                    : SslStreamEncryption
    {
        /// <summary>
        /// Number of random bytes behind each generated name and password.
        /// </summary>
        private const int RandomDataLength = 64;

        public uint Connect( int port, int timeout )
        {
            if ( Connected )
            {
                return SslStreamEncryptionErrors.E_ALREADY_CONNECTED;
            }

            // IPAddress.Any accepts a client arriving on any local interface, and each call takes
            // only one client.
            TcpListener listener = new TcpListener( IPAddress.Any, port );

            try
            {
                listener.Start();
            }
            catch ( Exception exception )
            {
                HandleException( exception );

                return SslStreamEncryptionErrors.E_TCP_SERVER_START_EXCEPTION;
            }

            CancellationTokenSource cancel = null;
            try
            {
                // Stopping the listener from the cancellation callback is what unblocks
                // AcceptTcpClient when Cancel runs after a timeout or a failure.
                cancel = CreateCancelToken( new Action( () =>
                {
                    listener.Stop();
                } ) );
            }
            catch ( Exception exception )
            {
                Cancel();
                HandleException( exception );
                return SslStreamEncryptionErrors.E_TCP_SERVER_CREATE_CANCELLATION_EXCEPTION;
            }

            Task<TcpClient> accept = null;
            try
            {
                accept = new Task<TcpClient>( () =>
                {
                    return listener.AcceptTcpClient();
                }, cancel.Token );
            }
            catch ( Exception exception )
            {
                Cancel();
                HandleException( exception );
                return SslStreamEncryptionErrors.E_TCP_SERVER_CREATE_TASK_EXCEPTION;
            }            

            try
            {
                accept.Start();
            }
            catch ( Exception exception )
            {
                Cancel();
                HandleException( exception );
                return SslStreamEncryptionErrors.E_TCP_SERVER_START_TASK_EXCEPTION;
            }

            try
            {
                // Wait returns false when no client arrives within timeout milliseconds. An accept
                // that throws, including one broken off by the listener stopping, arrives here as
                // an AggregateException.
                if ( !accept.Wait( timeout ) )
                {
                    Cancel();
                    return SslStreamEncryptionErrors.E_TCP_SERVER_ACCEPT_TIMEOUT;
                }
            }
            catch ( Exception exception )
            {
                Cancel();
                HandleException( exception );
                return SslStreamEncryptionErrors.E_TCP_SERVER_ACCEPT_WAIT_EXCEPTION;
            }

            try
            {
                // The listener is stopped once a client has been accepted, so no further
                // connections are queued on the port.
                listener.Stop();                                
            }
            catch(Exception exception )
            {
                HandleException( exception );

                return SslStreamEncryptionErrors.E_TCP_SERVER_STOP_EXCEPTION;
            }

            lock ( m_connectionLock )
            {
                m_connection = accept.Result;
                // The accepted client gets the same zero-timeout linger as the client side, so
                // Close resets the connection at once.
                m_connection.LingerState = new LingerOption( true, 0 );
            }

            return SslStreamEncryptionErrors.S_OK;
        }

        /// <summary>
        /// Builds a throwaway certificate for this session and passes it to the certificate
        /// overload.
        /// </summary>
        public uint Encrypt( EncryptionProtocol protocol )
        {
            if ( Encrypted )
            {
                return SslStreamEncryptionErrors.E_ALREADY_CONNECTED;
            }

            if ( !Connected )
            {
                return SslStreamEncryptionErrors.E_NOT_CONNECTED;
            }

            String keyStoreName = RandomString();
            String subjectName = RandomString();
            String password = RandomBase64String();
            IntPtr certificateData = IntPtr.Zero;
            UInt32 certificateDataSize = 0;
            // The native call receives the three random strings and, on success, returns a block
            // of certificateDataSize bytes that this method then owns.
            UInt32 result = Native.CreateSelfSignedCertificate( keyStoreName, subjectName, password, out certificateData, out certificateDataSize );
            if ( result.FAILED() )
            {
                // HandleError appends the native result to LastError in hex and leaves
                // LastErrorCode unchanged.
                HandleError( result );
                return SslStreamEncryptionErrors.E_CERTIFICATE_CREATION_FAILED;
            }

            // copy and zero out the marshaled memory as soon as possible.
            byte[] certificateBuffer = new byte[certificateDataSize];
            Marshal.Copy( certificateData, certificateBuffer, 0, (int)certificateDataSize );

            // Zeroing before the free keeps the certificate bytes from staying behind in the
            // released block.
            for ( int i = 0; i < (int)certificateDataSize; ++i )
            {
                Marshal.WriteByte( certificateData, i, 0 );
            }

            // The block is released with FreeCoTaskMem, so the native side has to allocate it with
            // the COM task allocator.
            Marshal.FreeCoTaskMem( certificateData );
            certificateData = IntPtr.Zero;

            // The copied bytes are opened with the same random password that was passed to the
            // native call.
            X509Certificate certificate = new X509Certificate2( certificateBuffer, password );

            return Encrypt( certificate, protocol );
        }

        /// <summary>
        /// Has the same preconditions as the client: connected, not yet encrypted and a protocol
        /// that can be mapped. Success stores the stream, which makes Encrypted true.
        /// </summary>
        public uint Encrypt( X509Certificate certificate, EncryptionProtocol protocol )
        {
            if ( Encrypted )
            {
                return SslStreamEncryptionErrors.E_ALREADY_CONNECTED;
            }

            if ( !Connected )
            {
                return SslStreamEncryptionErrors.E_NOT_CONNECTED;
            }

            SslProtocols sslProtocol;
            if ( !ConvertProtocol( protocol, out sslProtocol ) )
            {
                return SslStreamEncryptionErrors.E_UNSUPPORTED_PROTOCOL;
            }

            SslStream ssl = null;
            try
            {
                // No validation callback is set, and the handshake below does not ask the client
                // for a certificate.
                ssl = new SslStream( Connection, true, null, null, EncryptionPolicy.RequireEncryption );
                ssl.ReadTimeout = Timeout.Infinite;
                ssl.WriteTimeout = Timeout.Infinite;
            }
            catch ( Exception exception )
            {
                HandleException( exception );                

                return SslStreamEncryptionErrors.E_SSL_STREAM_CREATION_FAILED;
            }

            try
            {
                // The arguments ask for no client certificate, allow only the converted protocol
                // and turn revocation checking on.
                ssl.AuthenticateAsServer( certificate, false, sslProtocol, true );
            }
            catch ( Exception exception )
            {
                HandleException( exception );
                DisconnectSsl( ssl );

                return SslStreamEncryptionErrors.E_SSL_AUTHENTICATION_FAILED;
            }

            ClearError();

            lock ( m_connectionLock )
            {
                m_ssl = ssl;
            }

            return SslStreamEncryptionErrors.S_OK;
        }

        /// <summary>
        /// Writes each of the 64 random bytes in hex with no zero padding, so the result is 64 to
        /// 128 characters long; for example, the bytes 0x05 and 0xAB become "5AB".
        /// </summary>
        private String RandomString()
        {
            using ( RandomNumberGenerator random = RandomNumberGenerator.Create() )
            {
                String randomString = null;
                Byte[] randomData = new Byte[RandomDataLength];
                random.GetBytes( randomData );
                foreach ( Byte randomByte in randomData )
                {
                    randomString += randomByte.ToString( "X" );
                }

                return randomString;
            }
        }

        /// <summary>
        /// The 64 random bytes become an 88-character Base64 string that ends in two '=' padding
        /// characters.
        /// </summary>
        private String RandomBase64String()
        {
            using ( RandomNumberGenerator random = RandomNumberGenerator.Create() )
            {
                Byte[] randomData = new Byte[RandomDataLength];
                random.GetBytes( randomData );

                return Convert.ToBase64String( randomData );
            }
        }
    }
}
