/*
 * CryptoExtension: native helpers of EncryptDecryptManaged, built on OpenSSL's libcrypto.
 *
 * CreateSelfSignedCertificate makes an RSA key and a self-signed certificate whose subject CN is
 * subjectName, and returns both in a PKCS#12 key store named keyStoreName (its friendly name),
 * protected with password. The key store lives in memory only; nothing is written anywhere.
 * The blob is allocated with malloc (the caller frees it with Marshal.FreeCoTaskMem, i.e. free).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pkcs12.h>
#include <openssl/rand.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

#define S_OK          0x00000000u
#define E_FAIL        0x80004005u
#define E_OUTOFMEMORY 0x8007000Eu
#define E_INVALIDARG  0x80070057u

#define KEY_BITS          2048
#define VALIDITY_SECONDS  ( 365L * 24 * 60 * 60 )

#ifdef __GNUC__
#define EXPORT __attribute__( ( visibility( "default" ) ) )
#else
#define EXPORT
#endif

/* Converts a NUL-terminated UTF-16 string to a malloc'd NUL-terminated UTF-8 string.
   Returns NULL on out of memory. */
static char* Utf16ToUtf8( const uint16_t* text )
{
    size_t units = 0;
    while ( text[units] != 0 )
    {
        ++units;
    }

    char* result = malloc( units * 3 + 1 );
    if ( result == NULL )
    {
        return NULL;
    }

    size_t out = 0;
    for ( size_t i = 0; i < units; ++i )
    {
        uint32_t c = text[i];
        if ( c >= 0xD800 && c <= 0xDBFF && i + 1 < units && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF )
        {
            c = 0x10000 + ( ( c - 0xD800 ) << 10 ) + ( text[++i] - 0xDC00 );
        }
        else if ( c >= 0xD800 && c <= 0xDFFF )
        {
            c = 0xFFFD; /* unpaired surrogate */
        }

        if ( c < 0x80 )
        {
            result[out++] = (char)c;
        }
        else if ( c < 0x800 )
        {
            result[out++] = (char)( 0xC0 | ( c >> 6 ) );
            result[out++] = (char)( 0x80 | ( c & 0x3F ) );
        }
        else if ( c < 0x10000 )
        {
            result[out++] = (char)( 0xE0 | ( c >> 12 ) );
            result[out++] = (char)( 0x80 | ( ( c >> 6 ) & 0x3F ) );
            result[out++] = (char)( 0x80 | ( c & 0x3F ) );
        }
        else
        {
            result[out++] = (char)( 0xF0 | ( c >> 18 ) );
            result[out++] = (char)( 0x80 | ( ( c >> 12 ) & 0x3F ) );
            result[out++] = (char)( 0x80 | ( ( c >> 6 ) & 0x3F ) );
            result[out++] = (char)( 0x80 | ( c & 0x3F ) );
        }
    }

    result[out] = '\0';
    return result;
}

static void FreeSecret( char* text )
{
    if ( text != NULL )
    {
        OPENSSL_cleanse( text, strlen( text ) );
        free( text );
    }
}

static EVP_PKEY* CreateKey( void )
{
    EVP_PKEY* key = NULL;
    EVP_PKEY_CTX* context = EVP_PKEY_CTX_new_id( EVP_PKEY_RSA, NULL );
    if ( context == NULL
         || EVP_PKEY_keygen_init( context ) <= 0
         || EVP_PKEY_CTX_set_rsa_keygen_bits( context, KEY_BITS ) <= 0
         || EVP_PKEY_keygen( context, &key ) <= 0 )
    {
        EVP_PKEY_free( key );
        key = NULL;
    }

    EVP_PKEY_CTX_free( context );
    return key;
}

static X509* CreateCertificate( EVP_PKEY* key, const char* subjectName, size_t subjectLength )
{
    X509* certificate = X509_new();
    if ( certificate == NULL )
    {
        return NULL;
    }

    unsigned char serial[16];
    BIGNUM* serialNumber = NULL;
    X509_NAME* name = X509_get_subject_name( certificate );
    int ok = X509_set_version( certificate, 2 )
             && RAND_bytes( serial, sizeof( serial ) ) == 1
             && ( serial[0] &= 0x7F, ( serialNumber = BN_bin2bn( serial, sizeof( serial ), NULL ) ) != NULL )
             && BN_to_ASN1_INTEGER( serialNumber, X509_get_serialNumber( certificate ) ) != NULL
             && X509_gmtime_adj( X509_getm_notBefore( certificate ), -60 ) != NULL
             && X509_gmtime_adj( X509_getm_notAfter( certificate ), VALIDITY_SECONDS ) != NULL
             /* A plain ASN.1 type (not MBSTRING_*) skips the string table, so the 64-character CN bound is not applied. */
             && X509_NAME_add_entry_by_NID( name, NID_commonName, V_ASN1_UTF8STRING,
                                            (const unsigned char*)subjectName, (int)subjectLength, -1, 0 )
             && X509_set_issuer_name( certificate, name )
             && X509_set_pubkey( certificate, key )
             && X509_sign( certificate, key, EVP_sha256() ) > 0;

    BN_free( serialNumber );
    if ( !ok )
    {
        X509_free( certificate );
        return NULL;
    }

    return certificate;
}

EXPORT uint32_t CreateSelfSignedCertificate( const uint16_t* keyStoreName,
                                             const uint16_t* subjectName,
                                             const uint16_t* password,
                                             uint8_t** certificateData,
                                             uint32_t* size )
{
    if ( certificateData == NULL || size == NULL )
    {
        return E_INVALIDARG;
    }

    *certificateData = NULL;
    *size = 0;

    if ( keyStoreName == NULL || subjectName == NULL || password == NULL )
    {
        return E_INVALIDARG;
    }

    uint32_t result = E_FAIL;
    char* store = Utf16ToUtf8( keyStoreName );
    char* subject = Utf16ToUtf8( subjectName );
    char* secret = Utf16ToUtf8( password );
    EVP_PKEY* key = NULL;
    X509* certificate = NULL;
    PKCS12* keyStore = NULL;
    uint8_t* blob = NULL;
    unsigned char* cursor = NULL;
    int length = 0;

    if ( store == NULL || subject == NULL || secret == NULL )
    {
        result = E_OUTOFMEMORY;
        goto cleanup;
    }

    if ( store[0] == '\0' || subject[0] == '\0' )
    {
        result = E_INVALIDARG;
        goto cleanup;
    }

    key = CreateKey();
    if ( key == NULL )
    {
        goto cleanup;
    }

    certificate = CreateCertificate( key, subject, strlen( subject ) );
    if ( certificate == NULL )
    {
        goto cleanup;
    }

    /* OpenSSL 3 defaults: PBES2/PBKDF2 with AES-256-CBC for key and certificate, HMAC-SHA256 MAC. */
    keyStore = PKCS12_create( secret, store, key, certificate, NULL, 0, 0, 0, 0, 0 );
    if ( keyStore == NULL )
    {
        goto cleanup;
    }

    length = i2d_PKCS12( keyStore, NULL );
    if ( length <= 0 )
    {
        goto cleanup;
    }

    blob = malloc( (size_t)length );
    if ( blob == NULL )
    {
        result = E_OUTOFMEMORY;
        goto cleanup;
    }

    cursor = blob;
    if ( i2d_PKCS12( keyStore, &cursor ) != length )
    {
        OPENSSL_cleanse( blob, (size_t)length );
        free( blob );
        blob = NULL;
        goto cleanup;
    }

    *certificateData = blob;
    *size = (uint32_t)length;
    result = S_OK;

cleanup:
    PKCS12_free( keyStore );
    X509_free( certificate );
    EVP_PKEY_free( key );
    FreeSecret( secret );
    FreeSecret( subject );
    FreeSecret( store );
    return result;
}
