/*
 * Stand-in for the ellezo_wolfSSL_* calls that the program's own wolfssl.dll exports on Windows (a
 * wolfSSL build with a few calls of its own), which cannot be had here. Built off Windows as
 * wolfssl.dll.so over Debian's libwolfssl (see wolfSSL.CSharp/wolfSSL.CSharp.csproj); every other
 * wolfSSL call of the wrapper resolves through that library.
 *
 * wolfSSL exports no setters for a session's id and master secret, so the client session is
 * serialised, changed and read back. Serialised, a session is: side, bornOn and timeout (big-endian),
 * id length, id, the 48-byte master secret, the extended master secret flag, the alternate id flag,
 * the peer certificate count, the protocol version, then parts left as they are.
 */
#include <wolfssl/options.h>
#include <wolfssl/ssl.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

static int get_session_bytes(WOLFSSL* ssl, unsigned char** bytes)
{
    WOLFSSL_SESSION* session = wolfSSL_get_session(ssl);
    int length = wolfSSL_i2d_SSL_SESSION(session, NULL);
    unsigned char* p;
    if (length <= 10 || (*bytes = malloc(length)) == NULL) return -1;
    p = *bytes;
    wolfSSL_i2d_SSL_SESSION(session, &p);
    return length;
}

static int set_session_bytes(WOLFSSL* ssl, unsigned char* bytes, int length)
{
    const unsigned char* p = bytes;
    WOLFSSL_SESSION* session = wolfSSL_d2i_SSL_SESSION(NULL, &p, length);
    int ret;
    free(bytes);
    if (session == NULL) return -1;
    ret = wolfSSL_set_session(ssl, session);
    wolfSSL_SESSION_free(session);
    return ret == WOLFSSL_SUCCESS ? 0 : -1;
}

static void write_u32_be(unsigned char* p, unsigned int value)
{
    p[0] = (unsigned char)(value >> 24); p[1] = (unsigned char)(value >> 16);
    p[2] = (unsigned char)(value >> 8); p[3] = (unsigned char)value;
}

int ellezo_wolfSSL_SetSessionId(WOLFSSL* ssl, const unsigned char* id, int sz)
{
    unsigned char* old;
    unsigned char* session;
    int oldLength = get_session_bytes(ssl, &old);
    int length, afterSecret, version;
    if (oldLength < 0 || sz <= 0 || sz > SSL_MAX_SSL_SESSION_ID_LENGTH) { if (oldLength >= 0) free(old); return -1; }
    length = oldLength - old[9] + sz;
    if ((session = malloc(length)) == NULL) { free(old); return -1; }
    session[0] = 1; /* client side */
    write_u32_be(session + 1, (unsigned int)time(NULL));
    write_u32_be(session + 5, 500);
    session[9] = (unsigned char)sz;
    memcpy(session + 10, id, sz);
    memcpy(session + 10 + sz, old + 10 + old[9], oldLength - 10 - old[9]);
    free(old);
    /* The client offers the extended master secret by default, and a fresh session has no alternate
       id and no peer certificates, so the version follows 3 bytes after the flag. */
    afterSecret = 10 + sz + WOLFSSL_MAX_MASTER_KEY_LENGTH;
    session[afterSecret] = 1;
    version = wolfSSL_version(ssl);
    session[afterSecret + 3] = (unsigned char)(version >> 8);
    session[afterSecret + 4] = (unsigned char)version;
    return set_session_bytes(ssl, session, length);
}

int ellezo_wolfSSL_SetPreMasterSecret(WOLFSSL* ssl, const unsigned char* secret, int sz)
{
    unsigned char* session;
    int length = get_session_bytes(ssl, &session);
    if (length < 0) return -1;
    memcpy(session + 10 + session[9], secret, sz < WOLFSSL_MAX_MASTER_KEY_LENGTH ? sz : WOLFSSL_MAX_MASTER_KEY_LENGTH);
    return set_session_bytes(ssl, session, length);
}

/* The size of a record with no plaintext; known once connected. */
int ellezo_wolfSSL_GetDtlsOverheadLen(WOLFSSL* ssl)
{
    return wolfSSL_GetOutputSize(ssl, 0);
}

/* wolfSSL's default MAX_MTU, which no call exports. */
unsigned int ellezo_wolfSSL_GetWolfsslMaxMtu(void)
{
    return 1400;
}

/* Writes the library's version text; like the wrapper reads it, zero means the text was written. */
int ellezo_wolfSSL_GetWolfsslVersion(char* version, int versionSz)
{
    const char* text = wolfSSL_lib_version();
    if (version == NULL || versionSz <= (int)strlen(text)) return 1;
    strcpy(version, text);
    return 0;
}
