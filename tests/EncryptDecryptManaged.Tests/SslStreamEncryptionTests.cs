/*
 * Drives SSL server and client objects over loopback TCP and checks their result codes. Helpers
 * pick a free port and connect a pair while the server accepts on a worker task. They then run
 * both TLS 1.2 handshakes at once, because each side blocks until the other answers, and pass a
 * message from one side to the other. Tests cover exchange in both directions, caller-supplied and
 * store-trusted certificates, attaching existing sockets, calls in the wrong state, failed
 * connects, a vanished peer and a length prefix longer than the data behind it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using EncryptDecryptManaged;
using Xunit;
using static EncryptDecryptManaged.SslStreamEncryption;
using static EncryptDecryptManaged.SslStreamEncryptionErrors;

namespace EncryptDecryptManaged.Tests
{
    public class SslStreamEncryptionTests
    {
        /// <summary>
        /// Milliseconds, used as the connect and accept timeout and as the SpinUntil limit.
        /// </summary>
        private const int Timeout = 5000;

        // a wait that does not end fails the test instead of hanging it
        private static T Await<T>( Task<T> task )
        {
            Assert.True( task.Wait( TimeSpan.FromSeconds( 30 ) ), "timed out" );
            return task.Result;
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose an unused port, and stopping the
        /// listener at once frees that number for the caller to bind.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            int port = ( (IPEndPoint)listener.LocalEndpoint ).Port;
            listener.Stop();
            return port;
        }

        // the server listens on its own thread; the client retries until the listener is up
        private static (SslServer, SslClient) ConnectPair( SslServer server = null )
        {
            int port = FreePort();
            server ??= new SslServer();
            // Accept runs on a worker task because it blocks until the client arrives.
            Task<uint> accept = Task.Run( () => server.Connect( port, Timeout ) );
            SslClient client = new SslClient();
            // The client's first attempts can come before the server's listener has started, so
            // SpinUntil repeats Connect until it returns S_OK or 5000 ms pass.
            Assert.True( SpinWait.SpinUntil( () => client.Connect( "127.0.0.1", port, Timeout ) == S_OK, Timeout ) );
            Assert.Equal( S_OK, Await( accept ) );
            return (server, client);
        }

        private static (SslServer, SslClient) EncryptedPair( SslServer server = null )
        {
            (server, SslClient client) = ConnectPair( server );
            // The server handshake has to run at the same time as the client's, since each side
            // waits for the other's handshake messages.
            Task<uint> serverEncrypt = Task.Run( () => server.Encrypt( EncryptionProtocol.Tls12 ) );
            // With false, the client accepts the server's own self-signed certificate. With true,
            // the same certificate fails, as ValidatingClient_RejectsSelfSignedServer shows.
            Assert.Equal( S_OK, Await( Task.Run( () => client.Encrypt( EncryptionProtocol.Tls12, false ) ) ) );
            Assert.Equal( S_OK, Await( serverEncrypt ) );
            return (server, client);
        }

        private static void AssertRoundTrip( SslStreamEncryption from, SslStreamEncryption to, byte[] message )
        {
            byte[] received = null;
            // The write gets its own task because a large message can fill the socket buffers and
            // block until the reader drains them.
            Task<uint> write = Task.Run( () => from.Write( message ) );
            Assert.Equal( S_OK, Await( Task.Run( () => to.Read( out received ) ) ) );
            Assert.Equal( S_OK, Await( write ) );
            Assert.Equal( message, received );
        }

        [Fact]
        public void SelfSignedServer_ExchangesMessagesBothWays()
        {
            (SslServer server, SslClient client) = EncryptedPair();
            using ( server )
            using ( client )
            {
                Assert.True( server.Encrypted && client.Encrypted );
                Assert.Equal( SslClient.CertificateValidationResult.Passed, client.CertificateValidation );
                Assert.Equal( server.LocalEndPoint.Port, client.RemoteEndPoint.Port );

                // 200 KiB is far above the 16 KiB TLS record limit, so Read must reassemble the
                // message from many records.
                byte[] large = RandomNumberGenerator.GetBytes( 200 * 1024 );
                AssertRoundTrip( client, server, new byte[] { 1, 2, 3 } );
                AssertRoundTrip( client, server, large );
                // Reversing the bytes gives the other direction a different payload of the same
                // size.
                AssertRoundTrip( server, client, large.Reverse().ToArray() );
                AssertRoundTrip( server, client, new byte[] { 42 } );
            }
        }

        [Fact]
        public void CallerCertificate_IsPresentedToClientCallback()
        {
            using RSA key = RSA.Create( 2048 );
            // Starting the validity a minute in the past keeps small clock differences from making
            // the new certificate not yet valid.
            CertificateRequest request = new CertificateRequest( "CN=CallerServer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 );
            using X509Certificate2 certificate = request.CreateSelfSigned( DateTimeOffset.Now.AddMinutes( -1 ), DateTimeOffset.Now.AddDays( 1 ) );

            (SslServer server, SslClient client) = ConnectPair();
            using ( server )
            using ( client )
            {
                string seen = null;
                // This overload presents the given certificate in place of the server's default
                // one.
                Task<uint> serverEncrypt = Task.Run( () => server.Encrypt( certificate, EncryptionProtocol.Tls12 ) );
                // The callback records the subject it was shown and returns true, which accepts
                // the certificate whatever the chain errors.
                Assert.Equal( S_OK, Await( Task.Run( () => client.Encrypt( ( sender, remote, chain, errors ) => { seen = remote.Subject; return true; }, EncryptionProtocol.Tls12 ) ) ) );
                Assert.Equal( S_OK, Await( serverEncrypt ) );
                Assert.Equal( "CN=CallerServer", seen );
                AssertRoundTrip( server, client, new byte[] { 7, 8, 9 } );
            }
        }

        [Fact]
        public void AttachedConnections_EncryptAndExchange()
        {
            // A plain TCP pair is built first and then handed to the SSL objects, so Connect is
            // never called in this test.
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            using TcpClient outgoing = new TcpClient();
            outgoing.Connect( (IPEndPoint)listener.LocalEndpoint );
            using TcpClient incoming = listener.AcceptTcpClient();
            // Stopping the listener only ends new accepts; the connection already accepted stays
            // open.
            listener.Stop();

            using SslServer server = new SslServer();
            using SslClient client = new SslClient();
            Assert.Equal( S_OK, server.Attach( incoming ) );
            Assert.Equal( S_OK, client.Attach( outgoing ) );
            // A second Attach on an attached client is refused instead of replacing the
            // connection.
            Assert.Equal( E_ALREADY_CONNECTED, client.Attach( outgoing ) );

            Task<uint> serverEncrypt = Task.Run( () => server.Encrypt( EncryptionProtocol.Tls12 ) );
            Assert.Equal( S_OK, Await( Task.Run( () => client.Encrypt( EncryptionProtocol.Tls12, false ) ) ) );
            Assert.Equal( S_OK, Await( serverEncrypt ) );
            AssertRoundTrip( client, server, new byte[] { 5, 6 } );
        }

        [Fact]
        public void MisuseBeforeEncryption_IsRejected()
        {
            (SslServer server, SslClient client) = ConnectPair();
            using ( server )
            using ( client )
            {
                Assert.Equal( E_NOT_ENCRYPTED, server.Read( out byte[] data ) );
                Assert.Null( data );
                Assert.Equal( E_NOT_ENCRYPTED, client.Write( new byte[] { 1 } ) );
                // An empty buffer gets E_EMPTY_BUFFER even though the stream is not encrypted, so
                // the empty check comes before the encryption check.
                Assert.Equal( E_EMPTY_BUFFER, client.Write( new byte[0] ) );
                // Connecting again while already connected is refused.
                Assert.Equal( E_ALREADY_CONNECTED, client.Connect( "127.0.0.1", client.RemoteEndPoint.Port, Timeout ) );
            }

            using SslClient unconnected = new SslClient();
            // Without a connection, Read and Encrypt both report E_NOT_CONNECTED rather than
            // E_NOT_ENCRYPTED.
            Assert.Equal( E_NOT_CONNECTED, unconnected.Read( out _ ) );
            Assert.Equal( E_NOT_CONNECTED, unconnected.Encrypt( EncryptionProtocol.Tls12, false ) );
        }

        [Fact]
        public void ConnectFailures_ReportErrorAndReleasePort()
        {
            // Nothing listens on this just-freed port, so the client's connect is refused.
            int port = FreePort();

            using SslClient client = new SslClient();
            Assert.Equal( E_TCP_CLIENT_CONNECT_WAIT_EXCEPTION, client.Connect( "127.0.0.1", port, Timeout ) );
            Assert.False( client.Connected );
            Assert.NotEqual( "", client.LastError );
            // After the failure, the client keeps both a non-empty message and a code that FAILED
            // recognises.
            Assert.True( client.LastErrorCode.FAILED() );

            using SslServer server = new SslServer();
            // No client arrives within 200 ms, so the accept times out.
            Assert.Equal( E_TCP_SERVER_ACCEPT_TIMEOUT, server.Connect( port, 200 ) );
            Assert.False( server.Connected );

            // the timed-out listener was stopped, so the port can be listened on again
            TcpListener again = new TcpListener( IPAddress.Any, port );
            // Start would throw a SocketException if the server still held the port.
            again.Start();
            again.Stop();
        }

        [Fact]
        public void PeerDisconnect_FailsTheRead()
        {
            (SslServer server, SslClient client) = EncryptedPair();
            using ( server )
            {
                // A single Disconnect clears both Connected and Encrypted on the client.
                client.Disconnect();
                Assert.False( client.Connected || client.Encrypted );

                byte[] data = null;
                // The server's read sees the connection end, returns E_PEER_DISCONNECT and leaves
                // data null.
                uint result = Await( Task.Run( () => server.Read( out data ) ) );
                Assert.Equal( E_PEER_DISCONNECT, result );
                Assert.Null( data );
            }
        }

        // a server that writes bytes of its own choosing on the encrypted stream
        private class RawServer : SslServer
        {
            /// <summary>
            /// m_ssl is the base class's encrypted stream, and writing to it bypasses Write, so the
            /// bytes go out exactly as given, including a hand-made length prefix.
            /// </summary>
            public void WriteRaw( byte[] bytes ) => m_ssl.Write( bytes );
        }

        [Fact]
        public void LengthPrefixBeyondThePayload_FailsTheRead()
        {
            using RawServer server = new RawServer();
            using SslClient client = EncryptedPair( server ).Item2;

            // the prefix announces int.MaxValue bytes, three follow, then the server goes away
            server.WriteRaw( BitConverter.GetBytes( int.MaxValue ).Concat( new byte[] { 1, 2, 3 } ).ToArray() );
            // BitConverter writes the four prefix bytes in host byte order. The disconnect ends
            // the stream after three payload bytes, so the client can never get the announced
            // int.MaxValue bytes and must report E_IMCOMPLETE_MESSAGE instead of waiting.
            server.Disconnect();
            byte[] data = null;
            Assert.Equal( E_IMCOMPLETE_MESSAGE, Await( Task.Run( () => client.Read( out data ) ) ) );
            Assert.Null( data );
        }

        // the server presents a certificate that the client's store trusts, issued for the client's host name or another
        [Theory]
        [InlineData( "SslServer", SslClient.CertificateValidationResult.Passed )]
        [InlineData( "OtherServer", SslClient.CertificateValidationResult.PolicyErrors )]
        public void ValidatingClient_ChecksTheHostNameOfATrustedCertificate( string name, SslClient.CertificateValidationResult expected )
        {
            using RSA key = RSA.Create( 2048 );
            // The same name goes into both the CN and the DNS subject alternative name, so the
            // host-name check sees one name either way.
            CertificateRequest request = new CertificateRequest( "CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 );
            SubjectAlternativeNameBuilder alternativeNames = new SubjectAlternativeNameBuilder();
            alternativeNames.AddDnsName( name );
            request.CertificateExtensions.Add( alternativeNames.Build() );
            // Marks the certificate as a CA (critical, path length 0), so the self-signed
            // certificate can act as its own trusted root.
            request.CertificateExtensions.Add( new X509BasicConstraintsExtension( true, false, 0, true ) );
            using X509Certificate2 created = request.CreateSelfSigned( DateTimeOffset.Now.AddMinutes( -1 ), DateTimeOffset.Now.AddDays( 1 ) );
            using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12( created.Export( X509ContentType.Pfx ), null );

            using X509Certificate2 trusted = X509CertificateLoader.LoadCertificate( certificate.RawData );
            using X509Store root = new X509Store( StoreName.Root, StoreLocation.CurrentUser );
            // Only the public copy made from RawData goes into the current user's Root store, and
            // the finally block removes it again.
            root.Open( OpenFlags.ReadWrite );
            root.Add( trusted );
            try
            {
                (SslServer server, SslClient client) = ConnectPair();
                using ( server )
                using ( client )
                {
                    Task<uint> serverEncrypt = Task.Run( () => server.Encrypt( certificate, EncryptionProtocol.Tls12 ) );
                    // true makes the client check the chain and host name. The expected code
                    // follows from the case: Passed gives S_OK, and PolicyErrors gives
                    // E_SSL_AUTHENTICATION_FAILED.
                    uint result = Await( Task.Run( () => client.Encrypt( EncryptionProtocol.Tls12, true ) ) );
                    // The server's result is only waited on, since its outcome depends on whether
                    // the client accepted.
                    Await( serverEncrypt );
                    Assert.Equal( expected, client.CertificateValidation );
                    Assert.Equal( expected == SslClient.CertificateValidationResult.Passed ? S_OK : E_SSL_AUTHENTICATION_FAILED, result );
                }
            }
            finally
            {
                root.Remove( trusted );
            }
        }

        [Fact]
        public void ValidatingClient_RejectsSelfSignedServer()
        {
            (SslServer server, SslClient client) = ConnectPair();
            using ( server )
            using ( client )
            {
                Task<uint> serverEncrypt = Task.Run( () => server.Encrypt( EncryptionProtocol.Tls12 ) );
                Assert.Equal( E_SSL_AUTHENTICATION_FAILED, Await( Task.Run( () => client.Encrypt( EncryptionProtocol.Tls12, true ) ) ) );
                // The server's default self-signed certificate is in no trusted store, so
                // validation ends with ChainErrors and the client stays unencrypted.
                Assert.Equal( SslClient.CertificateValidationResult.ChainErrors, client.CertificateValidation );
                Assert.False( client.Encrypted );
                Assert.Equal( E_NOT_ENCRYPTED, client.Write( new byte[] { 1 } ) );
            }
        }
    }
}
