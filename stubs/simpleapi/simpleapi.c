/*
 * Stand-in for the native SimpleAPI library and its policy server, built as
 * Ixderix.SecureData.SqlClr.Native.x64.dll so that the library's P/Invoke calls reach it under
 * Mono. It is not the real library. The policy server is a plain-text policy file (policy.txt
 * beside this file shows its form), read from the policy file path or from a file:// policy
 * URL; no other URL is reachable. Protect and Access encipher the characters of the format's
 * alphabet with a Feistel network of NIST FF1's shape (ten rounds over alternating halves,
 * keyed by HMAC-SHA-256), adding the round digits position by position; every other character
 * stays where it is. The memory cache, the file cache path, the client IDs and
 * allowNonHardwareRNG are accepted and left unused. Status 0 is success; strings are UTF-8,
 * and every out string is allocated with malloc for the caller to free.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>

enum {
    SA_OK,
    SA_ERR_ARGUMENT,
    SA_ERR_POLICY_UNREACHABLE,
    SA_ERR_POLICY_FILE,
    SA_ERR_FORMAT,
    SA_ERR_AUTH,
    SA_ERR_KEY_NUMBER,
    SA_ERR_SHORT_VALUE,
    SA_ERR_COUNT,
    SA_ERR_COUNT_OF_CODES
};

static const char *error_texts[SA_ERR_COUNT_OF_CODES] = {
    "Success.",
    "An argument is missing.",
    "The policy server cannot be reached.",
    "The policy cannot be read.",
    "The format is not in the policy.",
    "The credentials are not accepted.",
    "The key number is not in the policy.",
    "The value is too short for format-preserving encryption.",
    "The number of values does not match the count given.",
};

#define ROUNDS 10
#define MIN_FPE_CHARACTERS 6
#define MAX_KEYS 64

/* One "kind name value" line of the policy file. */
typedef struct {
    char *kind, *name, *value;
} policy_line;

typedef struct {
    policy_line *lines;
    size_t count;
    unsigned keys[MAX_KEYS];
    unsigned key_count;
    const char *secret;
    int allow_short;
} library_context;

/* A native FPE object keeps what it needs itself, so it outlives the context that made it. */
typedef struct {
    char *identity;
    char *alphabet;
    unsigned char master_key[32];
    unsigned keys[MAX_KEYS];
    unsigned key_count;
    int allow_short;
} fpe_object;

static int fail(char **errorDetails, int status, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    if (vasprintf(errorDetails, format, args) < 0)
        *errorDetails = NULL;
    va_end(args);
    return status;
}

static char *copy(const char *s)
{
    return s ? strdup(s) : NULL;
}

static const policy_line *find(const library_context *ctx, const char *kind, const char *name)
{
    for (size_t i = 0; name && i < ctx->count; i++)
        if (strcmp(ctx->lines[i].kind, kind) == 0 && strcmp(ctx->lines[i].name, name) == 0)
            return &ctx->lines[i];
    return NULL;
}

static unsigned current_key(const unsigned *keys, unsigned count)
{
    unsigned current = 0;
    for (unsigned i = 0; i < count; i++)
        if (keys[i] > current)
            current = keys[i];
    return current;
}

void SimpleAPIGetVersionString(char **version)
{
    *version = strdup("1.0.0 (stand-in)");
}

int SimpleAPIGetVersionNumber(void)
{
    return 100;
}

void SimpleAPIGetErrorCodeString(int code, char **errorDetails)
{
    *errorDetails = strdup(code >= 0 && code < SA_ERR_COUNT_OF_CODES ? error_texts[code] : "Unknown error.");
}

int DestroyLibCtx(void *libraryContext)
{
    library_context *ctx = libraryContext;
    if (!ctx)
        return SA_ERR_ARGUMENT;
    for (size_t i = 0; i < ctx->count; i++) {
        free(ctx->lines[i].kind);
        free(ctx->lines[i].name);
        free(ctx->lines[i].value);
    }
    free(ctx->lines);
    free(ctx);
    return SA_OK;
}

/* Reads the policy: "secret S", "keys N...", "format NAME ALPHABET", "user NAME PASSWORD",
   "sharedsecret S"; blank lines and lines starting with # are skipped. */
static int read_policy(library_context *ctx, const char *path, char **errorDetails)
{
    FILE *file = fopen(path, "r");
    char line[4096];
    if (!file)
        return fail(errorDetails, SA_ERR_POLICY_FILE, "Cannot open the policy file %s: %s", path, strerror(errno));
    while (fgets(line, sizeof line, file)) {
        char *kind = strtok(line, " \t\r\n"), *token;
        if (!kind || kind[0] == '#')
            continue;
        if (strcmp(kind, "keys") == 0) {
            while ((token = strtok(NULL, " \t\r\n")) && ctx->key_count < MAX_KEYS)
                ctx->keys[ctx->key_count++] = (unsigned)strtoul(token, NULL, 10);
            continue;
        }
        if (!(token = strtok(NULL, " \t\r\n")))
            continue;
        ctx->lines = realloc(ctx->lines, (ctx->count + 1) * sizeof *ctx->lines);
        ctx->lines[ctx->count].kind = strdup(kind);
        ctx->lines[ctx->count].name = strdup(token);
        ctx->lines[ctx->count].value = copy(strtok(NULL, " \t\r\n"));
        if (strcmp(kind, "secret") == 0)
            ctx->secret = ctx->lines[ctx->count].name;
        ctx->count++;
    }
    fclose(file);
    if (!ctx->secret || current_key(ctx->keys, ctx->key_count) == 0)
        return fail(errorDetails, SA_ERR_POLICY_FILE, "The policy file %s names no secret or no key numbers", path);
    return SA_OK;
}

int CreateLibCtx(void **libraryContext, const char *policyURL, const char *policyFilePath,
                 int enableMemoryCache, const char *fileCachePath,
                 const char *clientIdProduct, const char *clientIdProductVersion,
                 const char *clientIdOS, const char *clientIdOSVersion, const char *clientIdFramework,
                 const char *clientIdDevice, const char *clientIdDeviceVersion,
                 int allowShortFPE, int allowNonHardwareRNG, char **errorDetails)
{
    const char *path = policyFilePath;
    library_context *ctx;
    int status;
    *libraryContext = NULL;
    *errorDetails = NULL;
    if (policyURL) {
        if (strncmp(policyURL, "file://", 7) != 0)
            return fail(errorDetails, SA_ERR_POLICY_UNREACHABLE,
                        "No policy server is reachable at %s; only file:// URLs are read", policyURL);
        path = policyURL + 7;
    }
    if (!path)
        return fail(errorDetails, SA_ERR_ARGUMENT, "Neither a policy URL nor a policy file path is given");
    ctx = calloc(1, sizeof *ctx);
    ctx->allow_short = allowShortFPE;
    if ((status = read_policy(ctx, path, errorDetails)) != SA_OK) {
        DestroyLibCtx(ctx);
        return status;
    }
    *libraryContext = ctx;
    return SA_OK;
}

int CreateFPE(void *libraryContext, void **fpe, int protect, const char *identity, const char *format,
              const char *sharedSecret, const char *username, const char *password, char **errorDetails)
{
    library_context *ctx = libraryContext;
    const policy_line *format_line, *user;
    fpe_object *object;
    unsigned int length;
    unsigned char *message;
    size_t identity_length = identity ? strlen(identity) : 0;
    *fpe = NULL;
    *errorDetails = NULL;
    if (!ctx)
        return fail(errorDetails, SA_ERR_ARGUMENT, "The library context is missing or destroyed");
    format_line = find(ctx, "format", format);
    if (!format_line || !format_line->value)
        return fail(errorDetails, SA_ERR_FORMAT, "The format %s is not in the policy", format ? format : "(null)");
    if (sharedSecret) {
        if (!find(ctx, "sharedsecret", sharedSecret))
            return fail(errorDetails, SA_ERR_AUTH, "The shared secret is not accepted");
    } else if (!(user = find(ctx, "user", username)) || !password || !user->value || strcmp(user->value, password) != 0) {
        return fail(errorDetails, SA_ERR_AUTH, "The username or password is not accepted");
    }

    object = calloc(1, sizeof *object);
    object->identity = strdup(identity ? identity : "");
    object->alphabet = strdup(format_line->value);
    memcpy(object->keys, ctx->keys, sizeof ctx->keys);
    object->key_count = ctx->key_count;
    object->allow_short = ctx->allow_short;
    /* The master key derives from the policy secret, the identity and the format. */
    message = malloc(identity_length + strlen(format) + 1);
    memcpy(message, object->identity, identity_length + 1);
    memcpy(message + identity_length + 1, format, strlen(format));
    HMAC(EVP_sha256(), ctx->secret, (int)strlen(ctx->secret), message, identity_length + 1 + strlen(format),
         object->master_key, &length);
    free(message);
    *fpe = object;
    return SA_OK;
}

int DestroyFPE(void *fpe)
{
    fpe_object *object = fpe;
    if (!object)
        return SA_ERR_ARGUMENT;
    free(object->identity);
    free(object->alphabet);
    free(object);
    return SA_OK;
}

/* Fills round with count digits below radix, from HMAC-SHA-256 under key of the round number, a
   block counter and the other half's digits. */
static void round_digits(const unsigned char *key, int round_number, const unsigned char *half, size_t half_length,
                         unsigned radix, unsigned char *round, size_t count)
{
    unsigned char *message = malloc(half_length + 5), block[32];
    unsigned int length;
    message[0] = (unsigned char)round_number;
    memcpy(message + 5, half, half_length);
    for (size_t i = 0; i < count; i++) {
        if (i % sizeof block == 0) {
            size_t counter = i / sizeof block;
            for (int b = 0; b < 4; b++)
                message[1 + b] = (unsigned char)(counter >> (8 * b));
            HMAC(EVP_sha256(), key, 32, message, half_length + 5, block, &length);
        }
        round[i] = block[i % sizeof block] % radix;
    }
    free(message);
}

/* Protects (decrypt 0) or accesses (decrypt 1) one value under the key with keyNumber. */
static int transform(const fpe_object *object, const char *input, unsigned keyNumber, int decrypt,
                     char **output, char **errorDetails)
{
    size_t length = strlen(input), count = 0, i;
    unsigned radix = (unsigned)strlen(object->alphabet), found = 0;
    unsigned char *digits, *round, key[32];
    size_t *positions;
    char number[16];
    unsigned int key_length;

    if (keyNumber == 0)
        keyNumber = current_key(object->keys, object->key_count);
    for (i = 0; i < object->key_count; i++)
        found |= object->keys[i] == keyNumber;
    if (!found)
        return fail(errorDetails, SA_ERR_KEY_NUMBER, "The key number %u is not in the policy", keyNumber);

    digits = malloc(length + 1);
    round = malloc(length + 1);
    positions = malloc((length + 1) * sizeof *positions);
    for (i = 0; i < length; i++) {
        const char *at = strchr(object->alphabet, input[i]);
        if (at) {
            digits[count] = (unsigned char)(at - object->alphabet);
            positions[count++] = i;
        }
    }
    if (length > 0 && count < MIN_FPE_CHARACTERS && !object->allow_short) {
        free(digits);
        free(round);
        free(positions);
        return fail(errorDetails, SA_ERR_SHORT_VALUE,
                    "The value has %zu characters of the format, fewer than %d, and short FPE is not allowed",
                    count, MIN_FPE_CHARACTERS);
    }

    snprintf(number, sizeof number, "%u", keyNumber);
    HMAC(EVP_sha256(), object->master_key, 32, (unsigned char *)number, strlen(number), key, &key_length);
    {
        size_t left = count / 2, right = count - left;
        for (int step = 0; step < ROUNDS; step++) {
            int r = decrypt ? ROUNDS - 1 - step : step;
            unsigned char *changed = r % 2 == 0 ? digits : digits + left;
            unsigned char *other = r % 2 == 0 ? digits + left : digits;
            size_t changed_length = r % 2 == 0 ? left : right;
            round_digits(key, r, other, r % 2 == 0 ? right : left, radix, round, changed_length);
            for (i = 0; i < changed_length; i++)
                changed[i] = (unsigned char)((changed[i] + (decrypt ? radix - round[i] : round[i])) % radix);
        }
    }

    *output = strdup(input);
    for (i = 0; i < count; i++)
        (*output)[positions[i]] = object->alphabet[digits[i]];
    free(digits);
    free(round);
    free(positions);
    return SA_OK;
}

int Protect(void *fpe, const char *plaintext, unsigned keyNumber, char **ciphertext, char **errorDetails)
{
    *ciphertext = NULL;
    *errorDetails = NULL;
    return transform(fpe, plaintext, keyNumber, 0, ciphertext, errorDetails);
}

int Access(void *fpe, const char *ciphertext, char **plaintext, char **errorDetails)
{
    *plaintext = NULL;
    *errorDetails = NULL;
    return transform(fpe, ciphertext, 0, 1, plaintext, errorDetails);
}

/* The values arrive joined by tabs; each keeps its length, so each result goes back in its place. */
static int transform_ranges(const fpe_object *object, const char *inputs, unsigned numElements, int decrypt,
                            char **outputs, char **errorDetails)
{
    unsigned values = 1;
    const char *start = inputs, *at;
    *outputs = NULL;
    *errorDetails = NULL;
    for (at = inputs; *at; at++)
        values += *at == '\t';
    if (values != numElements)
        return fail(errorDetails, SA_ERR_COUNT, "%u values were given, but the count is %u", values, numElements);
    *outputs = strdup(inputs);
    for (;;) {
        size_t length = strcspn(start, "\t");
        char *value = strndup(start, length), *result;
        int status = transform(object, value, 0, decrypt, &result, errorDetails);
        free(value);
        if (status != SA_OK) {
            free(*outputs);
            *outputs = NULL;
            return status;
        }
        memcpy(*outputs + (start - inputs), result, length);
        free(result);
        if (!start[length])
            return SA_OK;
        start += length + 1;
    }
}

int ProtectDataRanges(void *fpe, const char *plaintexts, unsigned numElements, char **ciphertexts, char **errorDetails)
{
    return transform_ranges(fpe, plaintexts, numElements, 0, ciphertexts, errorDetails);
}

int AccessDataRanges(void *fpe, const char *ciphertexts, unsigned numElements, char **plaintexts, char **errorDetails)
{
    return transform_ranges(fpe, ciphertexts, numElements, 1, plaintexts, errorDetails);
}

int GetFullIdentity(void *fpe, char **fullIdentityString, char **errorDetails)
{
    *errorDetails = NULL;
    *fullIdentityString = strdup(((fpe_object *)fpe)->identity);
    return SA_OK;
}

/* The array stays owned by the FPE object until DestroyFPE. */
int GetKeyNumbers(void *fpe, unsigned **keyNumbers, unsigned *keyNumbersSize, char **errorDetails)
{
    fpe_object *object = fpe;
    *errorDetails = NULL;
    *keyNumbers = object->keys;
    *keyNumbersSize = object->key_count;
    return SA_OK;
}

int GetCurrentKeyNumber(void *fpe, unsigned *currentKeyNumber, char **errorDetails)
{
    fpe_object *object = fpe;
    *errorDetails = NULL;
    *currentKeyNumber = current_key(object->keys, object->key_count);
    return SA_OK;
}
