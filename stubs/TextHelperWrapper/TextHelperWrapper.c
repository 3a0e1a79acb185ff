/* Stand-in for the native helper TextHelperWrapper.dll / TextHelperWrapper64.dll, which can't be had here.
   It encrypts with AES-256-CBC under a fresh random IV and writes the IV, then the ciphertext. */
#include <string.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/sha.h>

#define BUFFER_SIZE 256
#define IV_SIZE 16
#define ERROR_GEN_FAILURE 31
#define ERROR_INSUFFICIENT_BUFFER 122

static int encryptText(const unsigned char *in, int inSize, const unsigned char *keySource, int keySourceSize, unsigned char *out, int *outSize)
{
    unsigned char key[SHA256_DIGEST_LENGTH];
    unsigned char result[BUFFER_SIZE];
    int size = IV_SIZE + (inSize / IV_SIZE + 1) * IV_SIZE;
    int updated = 0;
    int finished = 0;
    int ok;
    EVP_CIPHER_CTX *context;

    if (size > BUFFER_SIZE)
    {
        return ERROR_INSUFFICIENT_BUFFER;
    }

    context = EVP_CIPHER_CTX_new();
    ok = context != NULL
        && SHA256(keySource, keySourceSize, key) != NULL
        && RAND_bytes(result, IV_SIZE) == 1
        && EVP_EncryptInit_ex(context, EVP_aes_256_cbc(), NULL, key, result) == 1
        && EVP_EncryptUpdate(context, result + IV_SIZE, &updated, in, inSize) == 1
        && EVP_EncryptFinal_ex(context, result + IV_SIZE + updated, &finished) == 1;
    EVP_CIPHER_CTX_free(context);

    if (!ok)
    {
        return ERROR_GEN_FAILURE;
    }

    memcpy(out, result, IV_SIZE + updated + finished);
    *outSize = IV_SIZE + updated + finished;
    return 0;
}

int cryptPlainToLcc_wrapped(unsigned char **in, int inSize, unsigned char **localId, int localIdSize, unsigned char **out, int *outSize)
{
    return encryptText(*in, inSize, *localId, localIdSize, *out, outSize);
}

int cryptPlainToP12_wrapped(unsigned char **in, int inSize, unsigned char **out, int *outSize)
{
    return encryptText(*in, inSize, (const unsigned char *)"P12", 3, *out, outSize);
}
