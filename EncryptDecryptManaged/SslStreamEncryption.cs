/*
 * Shared base for both ends: it holds the TCP connection and the SslStream over it, and it sends
 * each message as a four-byte length followed by the payload. Read and Write need an instance that
 * is both connected and encrypted, so derived classes set m_connection in Connect or through
 * Attach, and m_ssl in Encrypt. m_connectionLock guards the connection, the stream and the
 * cancellation token, while a separate lock guards the last error text and code that failing calls
 * fill in. Cancel and Disconnect tear the connection down, and in doing so run whatever action the
 * latest CreateCancelToken registered.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Authentication;

namespace EncryptDecryptManaged
{
    public abstract class SslStreamEncryption
                            : IDisposable
    {
        /// <summary>
        /// Only Tls12 is defined, and ConvertProtocol maps only that value.
        /// </summary>
        public enum EncryptionProtocol
        {
            Tls12
        }

        /// <summary>
        /// The client passes this name as the TLS target host, so the server certificate is checked
        /// against it whenever validation is on.
        /// </summary>
        protected const string HostName = "SslServer";
        /// <summary>
        /// Upper limit on the first buffer Read allocates for a payload; larger payloads grow from
        /// this size.
        /// </summary>
        private const int InitialReadSize = 64 * 1024;

        /// <summary>
        /// Monitor locks are reentrant, so members holding this lock can still call Connected,
        /// Encrypted and Cancel, which take it again.
        /// </summary>
        protected readonly Object m_connectionLock = new Object();
        protected TcpClient m_connection = null;
        protected SslStream m_ssl = null;

        /// <summary>
        /// Starts empty so that HandleError can test Length to decide whether a newline is needed
        /// first.
        /// </summary>
        private String m_lastError = "";
        private readonly Object m_lastErrorLock = new Object();
        private UInt32 m_lastErrorCode = 0;
        private CancellationTokenSource m_cancellationToken = null;

        /// <summary>
        /// True only while a TcpClient is held and reports itself connected; TcpClient.Connected
        /// reflects the state as of the last socket operation.
        /// </summary>
        public Boolean Connected
        {
            get
            {
                lock ( m_connectionLock )
                {
                    return ( m_connection != null && m_connection.Connected );
                }
            }
        }

        /// <summary>
        /// Becomes true after a successful Encrypt and false after Disconnect; it does not check
        /// whether the TLS session is still alive.
        /// </summary>
        public Boolean Encrypted
        {
            get
            {
                lock ( m_connectionLock )
                {
                    return ( m_ssl != null );
                }
            }
        }

        /// <summary>
        /// GetStream is called on every access, and derived classes wrap its result in the
        /// SslStream.
        /// </summary>
        protected Stream Connection
        {
            get
            {
                lock ( m_connectionLock )
                {
                    return ( m_connection != null ? m_connection.GetStream() : null );
                }
            }
        }

        public String LastError
        {
            get
            {
                lock ( m_lastErrorLock )
                {
                    return m_lastError;
                }
            }
        }

        public UInt32 LastErrorCode
        {
            get
            {
                lock ( m_lastErrorLock )
                {
                    return m_lastErrorCode;
                }
            }
        }

        public IPEndPoint LocalEndPoint
        {
            get
            {
                lock ( m_connectionLock )
                {
                    return m_connection?.Client?.LocalEndPoint as IPEndPoint;
                }
            }
        }

        public IPEndPoint RemoteEndPoint
        {
            get
            {
                lock ( m_connectionLock )
                {
                    return m_connection?.Client?.RemoteEndPoint as IPEndPoint;
                }
            }
        }

        /// <summary>
        /// Adopts a client that is already connected, in place of Connect, and runs its checks
        /// under the lock so that two callers cannot both attach. An existing connection is
        /// reported before a null argument, and a null argument before a disconnected one.
        /// </summary>
        public UInt32 Attach( TcpClient connection )
        {
            lock ( m_connectionLock )
            {
                if ( Connected )
                {
                    return SslStreamEncryptionErrors.E_ALREADY_CONNECTED;
                }

                if ( connection == null )
                {
                    return SslStreamEncryptionErrors.E_NO_CONNECTION_SUPPLIED;
                }

                if ( !connection.Connected )
                {
                    return SslStreamEncryptionErrors.E_SUPPLIED_CONNECTION_NOT_CONNECTED;
                }

                m_connection = connection;
            }

            return SslStreamEncryptionErrors.S_OK;
        }

        /// <summary>
        /// Cancel first fires any pending cancellation action and closes the TCP client, and
        /// DisconnectSsl then disposes the stream and clears m_ssl, after which Connected and
        /// Encrypted are both false.
        /// </summary>
        public void Disconnect()
        {
            lock ( m_connectionLock )
            {
                Cancel();
                DisconnectSsl();
            }
        }

        public UInt32 Read( out Byte[] data )
        {
            data = null;

            SslStream ssl = null;
            // The stream is copied out under the lock and the blocking reads run outside it, so a
            // slow peer does not hold up Disconnect or the properties.
            lock ( m_connectionLock )
            {
                if ( !Connected )
                {
                    return SslStreamEncryptionErrors.E_NOT_CONNECTED;
                }

                if ( !Encrypted )
                {
                    return SslStreamEncryptionErrors.E_NOT_ENCRYPTED;
                }

                if ( !m_ssl.CanRead )
                {
                    return SslStreamEncryptionErrors.E_CANT_READ;
                }

                ssl = m_ssl;
            }

            // read the size of the incoming payload
            int size = sizeof( int );
            Byte[] sizeBuffer = new Byte[size];
            try
            {
                // GetAwaiter().GetResult() blocks until the async read loop finishes and rethrows
                // its exception without wrapping it in an AggregateException.
                int bytesRead = ReadAsync( ssl, sizeBuffer ).GetAwaiter().GetResult();
                if ( bytesRead == 0 )
                {
                    return SslStreamEncryptionErrors.E_PEER_DISCONNECT;
                }

                if ( bytesRead != size )
                {
                    return SslStreamEncryptionErrors.E_IMCOMPLETE_MESSAGE;
                }
            }
            catch ( Exception exception )
            {
                HandleException( exception );

                return SslStreamEncryptionErrors.E_READ_SIZE_FAILED;
            }

            try
            {
                // BitConverter uses the machine's byte order, which matches how Write encodes the
                // length on the same kind of host.
                size = BitConverter.ToInt32( sizeBuffer, 0 );
            }
            catch ( Exception exception )
            {
                HandleException( exception );
                return SslStreamEncryptionErrors.E_GET_SIZE_FAILED;
            }

            // Zero and negative lengths are both rejected, which also matches Write never sending
            // an empty payload.
            if ( size < 1 )
            {
                return SslStreamEncryptionErrors.E_READ_EMPTY_PACKET;
            }

            // the buffer grows as the payload arrives, so a length prefix alone does not allocate its whole size
            Byte[] buffer = new Byte[Math.Min( size, InitialReadSize )];
            try
            {
                int bytesRead = ReadAsync( ssl, buffer ).GetAwaiter().GetResult();
                // The loop continues only when the last read filled the buffer, because more data
                // may follow. The doubling is done in long so it cannot overflow, and it is capped
                // at size. For example, with a size of 200000: 65536 bytes are read, the buffer
                // grows to 131072 and reading resumes at offset 65536, then it grows to 200000 and
                // the rest is read, ending with bytesRead equal to size.
                while ( bytesRead == buffer.Length && bytesRead < size )
                {
                    Array.Resize( ref buffer, (int)Math.Min( size, 2L * buffer.Length ) );
                    bytesRead = ReadAsync( ssl, buffer, bytesRead ).GetAwaiter().GetResult();
                }

                // bytesRead is zero only if the peer closed before the first payload byte arrived;
                // a close after that leaves a short count and returns E_IMCOMPLETE_MESSAGE.
                if ( bytesRead == 0 )
                {
                    return SslStreamEncryptionErrors.E_PEER_DISCONNECT;
                }

                if ( bytesRead != size )
                {
                    return SslStreamEncryptionErrors.E_IMCOMPLETE_MESSAGE;
                }
            }
            catch ( Exception exception )
            {
                HandleException( exception );

                return SslStreamEncryptionErrors.E_READ_FAILED;
            }

            // data is set only here, so it stays null on every failure path.
            data = buffer;

            return SslStreamEncryptionErrors.S_OK;
        }

        /// <summary>
        /// Rejects a null or empty payload, then sends the length prefix and the payload as two
        /// writes on the stream copied out under the lock.
        /// </summary>
        public UInt32 Write( Byte[] data )
        {
            if ( data == null || data.Length < 1 )
            {
                return SslStreamEncryptionErrors.E_EMPTY_BUFFER;
            }

            SslStream ssl = null;
            lock ( m_connectionLock )
            {
                if ( !Connected )
                {
                    return SslStreamEncryptionErrors.E_NOT_CONNECTED;
                }

                if ( !Encrypted )
                {
                    return SslStreamEncryptionErrors.E_NOT_ENCRYPTED;
                }

                if ( !m_ssl.CanWrite )
                {
                    return SslStreamEncryptionErrors.E_CANT_WRITE;
                }

                ssl = m_ssl;
            }

            // write the size of the payload
            Byte[] size = new Byte[sizeof( int )];
            try
            {
                // BitConverter produces exactly four bytes in the machine's byte order, which is
                // the format Read decodes.
                BitConverter.GetBytes( data.Length ).CopyTo( size, 0 );
            }
            catch ( Exception exception )
            {
                HandleException( exception );

                return SslStreamEncryptionErrors.E_CREATE_SIZE_FAILED;
            }

            try
            {
                // A failure after this write has succeeded leaves the peer holding a length prefix
                // without its payload.
                WriteAsync( ssl, size ).GetAwaiter().GetResult();
            }
            catch ( Exception exception )
            {
                HandleException( exception );

                return SslStreamEncryptionErrors.E_WRITE_SIZE_FAILED;
            }

            // write the payload
            try
            {
                WriteAsync( ssl, data ).GetAwaiter().GetResult();
            }
            catch ( Exception exception )
            {
                HandleException( exception );

                return SslStreamEncryptionErrors.E_WRITE_FAILED;
            }

            return SslStreamEncryptionErrors.S_OK;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Disposes the current stream, closes the TCP client if it still reports connected, and
        /// clears both fields in either case.
        /// </summary>
        private void DisconnectSsl()
        {
            lock ( m_connectionLock )
            {
                DisconnectSsl( m_ssl );
                m_ssl = null;
                if ( m_connection != null )
                {
                    if ( m_connection.Connected )
                    {
                        m_connection.Close();
                    }

                    m_connection = null;
                }
            }
        }

        /// <summary>
        /// A null stream is ignored, and an exception from Dispose is recorded in the last error
        /// instead of propagating, so teardown carries on.
        /// </summary>
        protected void DisconnectSsl( SslStream ssl )
        {
            try
            {
                if ( ssl != null )
                {
                    ssl.Dispose();
                }
            }
            catch ( Exception exception )
            {
                HandleException( exception );
            }
        }

        protected void ClearError()
        {
            lock ( m_lastErrorLock )
            {
                m_lastError = "";
                m_lastErrorCode = 0;
            }
        }

        /// <summary>
        /// Overwrites any earlier message and sets LastErrorCode from the exception's HResult, read
        /// as an unsigned value.
        /// </summary>
        protected void HandleException( Exception exception )
        {
            lock ( m_lastErrorLock )
            {
                m_lastError = "Exception: " + exception.ToString();

                if ( exception.InnerException != null )
                {
                    m_lastError += "\nInner Exception: " + exception.InnerException.ToString();
                }

                m_lastErrorCode = (UInt32)exception.HResult;
            }
        }

        /// <summary>
        /// Appends to the message, leaving LastErrorCode unchanged, and writes result in hex
        /// without padding.
        /// </summary>
        protected void HandleError( UInt32 result )
        {
            lock ( m_lastErrorLock )
            {
                if ( m_lastError.Length > 0 )
                {
                    m_lastError += "\n";
                }

                m_lastError += "Last error: " + result.ToString( "X" );
            }
        }

        /// <summary>
        /// For an unknown value, sslProtocol is left as SslProtocols.Default and the method returns
        /// false, which callers turn into E_UNSUPPORTED_PROTOCOL.
        /// </summary>
        protected Boolean ConvertProtocol( EncryptionProtocol protocol, out SslProtocols sslProtocol )
        {
            sslProtocol = SslProtocols.Default;
            if ( protocol == EncryptionProtocol.Tls12 )
            {
                sslProtocol = SslProtocols.Tls12;

                return true;
            }

            // invalid protocol
            return false;
        }

        /// <summary>
        /// Each call replaces the stored source, so Cancel reaches only the action registered by
        /// the most recent Connect attempt.
        /// </summary>
        protected CancellationTokenSource CreateCancelToken( Action cancellationAction )
        {
            lock ( m_connectionLock )
            {
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.Token.Register( cancellationAction );

                return m_cancellationToken;
            }
        }

        /// <summary>
        /// Fires the registered action, which closes the pending client or stops the listener, then
        /// closes and drops any held connection; m_ssl is left for DisconnectSsl to handle.
        /// </summary>
        protected void Cancel()
        {
            lock ( m_connectionLock )
            {
                m_cancellationToken?.Cancel();
                m_connection?.Close();
                m_connection = null;
            }
        }

        /// <summary>
        /// Keeps reading from offset total until the buffer is full or the stream returns zero. It
        /// returns the total filled, so any result below buffer.Length means the peer closed.
        /// </summary>
        protected async Task<int> ReadAsync( SslStream ssl, Byte[] buffer, int total = 0 )
        {
            while ( total < buffer.Length )
            {
                int bytesRead = await ssl.ReadAsync( buffer, total, buffer.Length - total );
                if ( bytesRead == 0 )
                {
                    break;
                }

                total += bytesRead;
            }

            return total;
        }

        /// <summary>
        /// Sends the whole buffer in one call; unlike ReadAsync no loop is needed, because
        /// WriteAsync writes every byte or throws.
        /// </summary>
        protected async Task WriteAsync( SslStream ssl, Byte[] buffer )
        {
            await ssl.WriteAsync( buffer, 0, buffer.Length );
        }
    }
}
