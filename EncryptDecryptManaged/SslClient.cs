/*
 * Client side of the framed TLS channel: Connect opens a TCP connection to a host within a time
 * limit, and Encrypt then wraps that connection in an SslStream and runs the TLS client handshake.
 * The two steps must run in that order, because Encrypt refuses to run until a connection is held
 * and refuses again once a stream is stored. Results come back as SslStreamEncryptionErrors codes
 * rather than exceptions, and exception details are kept in the base class's last-error fields.
 * When validation is requested, ValidateCertificate records in CertificateValidation which check
 * rejected the server certificate.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace EncryptDecryptManaged
{
    public class SslClient
                    : SslStreamEncryption
    {
        /// <summary>
        /// Reason for the latest certificate decision; it stays None until a validation callback
        /// has run.
        /// </summary>
        public enum CertificateValidationResult
        {
            None = 0,
            Passed = 1,
            ChainErrors = 2,
            VerifyFailed = 3,
            PolicyErrors = 4
        }

        public CertificateValidationResult CertificateValidation { get; private set; }

        public uint Connect( string host, int port, int timeout )
        {
            if ( Connected )
            {
                return SslStreamEncryptionErrors.E_ALREADY_CONNECTED;
            }

            // The client stays local and is published to m_connection only after the connect
            // succeeds, so a failed or timed-out attempt never shows up as Connected.
            TcpClient connection = new TcpClient();
            // Linger enabled with a zero timeout makes Close reset the connection at once instead
            // of waiting to send queued data.
            connection.LingerState = new LingerOption( true, 0 );

            CancellationTokenSource cancel = null;
            try
            {
                // Closing the client from the cancellation callback interrupts a blocking Connect
                // that outlives the timeout, because every failure path below calls Cancel, which
                // fires this token.
                cancel = CreateCancelToken( new Action( () =>
                {
                    connection.Close();
                } ) );
            }
            catch ( Exception exception )
            {
                Cancel();
                HandleException( exception );
                return SslStreamEncryptionErrors.E_TCP_CLIENT_CREATE_CANCELLATION_EXCEPTION;
            }

            Task connect = null;
            try
            {
                // The blocking Connect runs on a task so that Wait below can bound it to timeout
                // milliseconds.
                connect = new Task( () =>
                {
                    connection.Connect( host, port );
                }, cancel.Token );
            }
            catch ( Exception exception )
            {
                Cancel();
                HandleException( exception );
                return SslStreamEncryptionErrors.E_TCP_CLIENT_CREATE_TASK_EXCEPTION;
            }

            try
            {
                connect.Start();
            }
            catch ( Exception exception )
            {
                Cancel();
                HandleException( exception );
                return SslStreamEncryptionErrors.E_TCP_CLIENT_START_TASK_EXCEPTION;
            }

            try
            {
                // Wait returns false on timeout, while a connect that throws inside the task
                // surfaces here as an AggregateException and lands in the catch.
                if ( !connect.Wait( timeout ) )
                {
                    Cancel();
                    return SslStreamEncryptionErrors.E_TCP_CLIENT_CONNECT_TIMEOUT;
                }
            }
            catch ( Exception exception )
            {
                Cancel();
                HandleException( exception );
                return SslStreamEncryptionErrors.E_TCP_CLIENT_CONNECT_WAIT_EXCEPTION;
            }

            lock ( m_connectionLock )
            {
                m_connection = connection;
            }

            return SslStreamEncryptionErrors.S_OK;
        }

        /// <summary>
        /// Picks either the full certificate checks or a callback that accepts any server
        /// certificate, then runs the shared handshake overload.
        /// </summary>
        public uint Encrypt( EncryptionProtocol protocol, bool validateCertificate )
        {
            if ( Encrypted )
            {
                return SslStreamEncryptionErrors.E_ALREADY_CONNECTED;
            }

            if ( !Connected )
            {
                return SslStreamEncryptionErrors.E_NOT_CONNECTED;
            }

            RemoteCertificateValidationCallback callback;
            if ( validateCertificate )
            {
                callback = new RemoteCertificateValidationCallback( ValidateCertificate );
            }
            else
            {
                callback = new RemoteCertificateValidationCallback( AlwaysPassCertificate );
            }

            return Encrypt( callback, protocol );
        }

        /// <summary>
        /// Requires a connected, not yet encrypted instance and a protocol that ConvertProtocol can
        /// map. On success it stores the stream in m_ssl, and that is what makes Encrypted true.
        /// </summary>
        public uint Encrypt( RemoteCertificateValidationCallback callback, EncryptionProtocol protocol )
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
                // leaveInnerStreamOpen is true, so disposing the SslStream after a failed
                // handshake leaves the TCP connection open and still Connected. Read and write
                // timeouts are turned off.
                ssl = new SslStream( Connection, true, callback, null, EncryptionPolicy.RequireEncryption );
                ssl.ReadTimeout = Timeout.Infinite;
                ssl.WriteTimeout = Timeout.Infinite;
            }
            catch ( Exception exception )
            {
                HandleException( exception );
                DisconnectSsl( ssl );

                return SslStreamEncryptionErrors.E_SSL_STREAM_CREATION_FAILED;
            }

            try
            {
                // The fixed HostName is the name the server certificate is checked against, and
                // the final true also asks for a revocation check.
                ssl.AuthenticateAsClient( HostName, null, sslProtocol, true );
            }
            catch ( Exception exception )
            {
                HandleException( exception );
                DisconnectSsl( ssl );

                return SslStreamEncryptionErrors.E_SSL_AUTHENTICATION_FAILED;
            }

            // Only a successful handshake clears the last error, so earlier failures stay readable
            // until then.
            ClearError();

            lock ( m_connectionLock )
            {
                m_ssl = ssl;
            }

            return SslStreamEncryptionErrors.S_OK;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: any chain status other than
        /// NoError gives ChainErrors, a failed Verify gives VerifyFailed, and a host name mismatch
        /// gives PolicyErrors. For example, a certificate with a clean chain whose name does not
        /// match HostName can pass the first two checks and is then rejected with PolicyErrors.
        /// </summary>
        private bool ValidateCertificate( object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors )
        {
            // Checking chain errors
            if ( chain.ChainStatus != null )
            {
                foreach ( var status in chain.ChainStatus )
                {
                    if ( status.Status != X509ChainStatusFlags.NoError )
                    {
                        CertificateValidation = CertificateValidationResult.ChainErrors;
                        return false;
                    }
                }
            }

            // Checking cert.Verify()
            X509Certificate2 cert2 = certificate as X509Certificate2;
            // For an X509Certificate2 only the name-mismatch policy flag is tested here; any other
            // policy flags are left to the chain status and Verify checks.
            if ( cert2 != null )
            {
                if ( !cert2.Verify() )
                {
                    CertificateValidation = CertificateValidationResult.VerifyFailed;
                    return false;
                }

                // Verify() does not check the host name
                if ( ( sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch ) != 0 )
                {
                    CertificateValidation = CertificateValidationResult.PolicyErrors;
                    return false;
                }
            }
            else
            {
                // Regular X509Certificate has less functionality than X509Certificate2, so do what validation we can.
                // Checking policy errors
                if ( sslPolicyErrors != SslPolicyErrors.None )
                {
                    CertificateValidation = CertificateValidationResult.PolicyErrors;
                    return false;
                }
            }

            CertificateValidation = CertificateValidationResult.Passed;
            return true;
        }

        /// <summary>
        /// Accepts every certificate without looking at it and still reports Passed, so
        /// CertificateValidation reads the same for both callbacks.
        /// </summary>
        private bool AlwaysPassCertificate( object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors )
        {
            CertificateValidation = CertificateValidationResult.Passed;
            return true;
        }
    }
}
