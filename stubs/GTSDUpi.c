/*
 * Stand-in for the GTSDUpi reader driver and the RennoVia card in its reader; no real device is reached.
 * It holds three cards whose keys and certificates lie beside this file (cardN.key, cardN.crt, issued by ca.crt;
 * ca.crl revokes the third card's certificate); each SDSCConnectDev puts card RENNOVIA_CARD (unset or 1: the
 * first, 2: the second, 3: the third) in the reader.
 * The cards answer the APDUs of RennoViaAccessor and keep their balance and logs in memory for the
 * life of the process.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/x509.h>

#define LOG_CAPACITY 1000
#define LOG_ENTRY_SIZE 27
#define SIGNED_SIZE 52
#define VALUE_SIZE 202
#define CERT_BLOCK_SIZE 240
#define MAX_CERT_SIZE 4096

typedef struct {
    const char *name;
    unsigned char id[8];
    int balance;
    unsigned char logs[2][LOG_CAPACITY][LOG_ENTRY_SIZE];
    int log_count[2];
    unsigned char last_debit[VALUE_SIZE];
    int has_last_debit;
    EVP_PKEY *key;
    unsigned char *cert;
    int cert_len;
} Card;

static Card cards[3] = {
    { "card1", { 0x11, 0x11, 0x22, 0x22, 0x33, 0x33, 0x44, 0x44 }, 100000 },
    { "card2", { 0x55, 0x55, 0x66, 0x66, 0x77, 0x77, 0x88, 0x84 }, 100000 },
    { "card3", { 0x99, 0x99, 0x88, 0x88, 0x77, 0x77, 0x66, 0x68 }, 100000 },
};

static const unsigned char CURRENCY = 3; /* EUR */
static const unsigned char VERSION = 0x12;
static const int MAX_CREDIT = 500000, MAX_DEBIT = 500000;

static Card *card;
static int cert_sent;
static unsigned char cert_in[MAX_CERT_SIZE];
static int cert_in_len, cert_in_complete;

static int load_card(Card *c)
{
    char path[1024];
    FILE *f;
    X509 *x509;

    if (c->key != NULL)
        return 1;
    snprintf(path, sizeof path, "%s/%s.key", STUBS_DIR, c->name);
    if ((f = fopen(path, "r")) == NULL)
        return 0;
    c->key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    snprintf(path, sizeof path, "%s/%s.crt", STUBS_DIR, c->name);
    if ((f = fopen(path, "r")) == NULL)
        return 0;
    x509 = PEM_read_X509(f, NULL, NULL, NULL);
    fclose(f);
    c->cert_len = i2d_X509(x509, &c->cert);
    X509_free(x509);
    return c->key != NULL && c->cert_len > 0;
}

/* Copies the signed fields between their plain order (version .. TAC) and the OCTET STRINGs of the value data. */
static void value_fields(unsigned char *plain, unsigned char *der, int to_der)
{
    static const int sizes[] = { 1, 8, 8, 1, 3, 4, 3, 24 };
    int p = 0, d = 3;
    for (int i = 0; i < 8; i++) {
        if (to_der) {
            der[d] = 0x04;
            der[d + 1] = sizes[i];
            memcpy(der + d + 2, plain + p, sizes[i]);
        } else {
            memcpy(plain + p, der + d + 2, sizes[i]);
        }
        p += sizes[i];
        d += 2 + sizes[i];
    }
}

static void put(unsigned char *out, int value, int size)
{
    for (int i = size - 1; i >= 0; i--, value >>= 8)
        out[i] = value & 0xFF;
}

static int get(const unsigned char *in, int size)
{
    int value = 0;
    for (int i = 0; i < size; i++)
        value = value << 8 | in[i];
    return value;
}

static int card_info(unsigned char *out)
{
    memcpy(out, card->id, 8);
    out[8] = CURRENCY;
    put(out + 9, card->balance, 3);
    put(out + 12, card->log_count[0], 2);
    put(out + 14, card->log_count[1], 2);
    put(out + 16, LOG_CAPACITY - card->log_count[0], 2);
    put(out + 18, LOG_CAPACITY - card->log_count[1], 2);
    put(out + 20, MAX_CREDIT, 3);
    put(out + 23, MAX_DEBIT, 3);
    out[26] = VERSION;
    return 27;
}

static int create_value(unsigned char p1, const unsigned char *data, int len, unsigned char *out, int *sw)
{
    unsigned char plain[SIGNED_SIZE] = { 0 }, digest[EVP_MAX_MD_SIZE];
    size_t sig_len = 128;
    int amount = get(data + 9, 3);
    EVP_MD_CTX *ctx;

    if (len != (p1 == 0 ? 19 : 15))
        return *sw = 0x6700, 0;
    if (memcmp(data, card->id, 8) == 0)
        return *sw = 0x6988, 0;
    if (amount > card->balance)
        return *sw = 0x6A82, 0;
    if (card->log_count[1] == LOG_CAPACITY)
        return *sw = 0x6A84, 0;

    plain[0] = VERSION;
    memcpy(plain + 1, card->id, 8);
    memcpy(plain + 9, data, 12);                 /* payee id, currency, amount */
    if (p1 == 0)
        memcpy(plain + 21, data + 12, 4);        /* challenge */
    memcpy(plain + 25, data + len - 3, 3);       /* timestamp */
    put(plain + 28, card->log_count[1], 2);      /* the TAC: a digest of the value and its debit number */
    EVP_Digest(plain, 30, digest, NULL, EVP_sha256(), NULL);
    memcpy(plain + 28, digest, 24);

    out[0] = 0x30; out[1] = 0x81; out[2] = VALUE_SIZE - 3;
    value_fields(plain, out, 1);
    out[71] = 0x04; out[72] = 0x81; out[73] = 0x80;
    ctx = EVP_MD_CTX_new();
    if (EVP_DigestSignInit(ctx, NULL, EVP_sha1(), NULL, card->key) != 1 ||
        EVP_DigestSign(ctx, out + 74, &sig_len, plain, SIGNED_SIZE) != 1 || sig_len != 128) {
        EVP_MD_CTX_free(ctx);
        return *sw = 0x6F00, 0;
    }
    EVP_MD_CTX_free(ctx);

    card->balance -= amount;
    memcpy(card->logs[1][card->log_count[1]++], plain + 1, LOG_ENTRY_SIZE);
    memcpy(card->last_debit, out, VALUE_SIZE);
    card->has_last_debit = 1;
    return VALUE_SIZE;
}

static int load_value(const unsigned char *data, int len)
{
    unsigned char plain[SIGNED_SIZE];
    const unsigned char *p = cert_in;
    X509 *x509;
    EVP_PKEY *key;
    EVP_MD_CTX *ctx;
    int verified = 0;

    if (len != VALUE_SIZE)
        return 0x6700;
    value_fields(plain, (unsigned char *)data, 0);
    if (memcmp(plain + 9, card->id, 8) != 0)
        return 0x6984;
    if (card->log_count[0] == LOG_CAPACITY)
        return 0x6A84;
    if (cert_in_complete && (x509 = d2i_X509(NULL, &p, cert_in_len)) != NULL) {
        key = X509_get_pubkey(x509);
        ctx = EVP_MD_CTX_new();
        verified = key != NULL && EVP_DigestVerifyInit(ctx, NULL, EVP_sha1(), NULL, key) == 1 &&
                   EVP_DigestVerify(ctx, data + 74, 128, plain, SIGNED_SIZE) == 1;
        EVP_MD_CTX_free(ctx);
        EVP_PKEY_free(key);
        X509_free(x509);
    }
    if (!verified)
        return 0x6982;

    card->balance += get(plain + 18, 3);
    memcpy(card->logs[0][card->log_count[0]++], plain + 1, LOG_ENTRY_SIZE);
    return 0x9000;
}

static int input_certificate(unsigned char p1, const unsigned char *data, int len)
{
    if (cert_in_complete)
        cert_in_len = cert_in_complete = 0;
    if (cert_in_len + len > MAX_CERT_SIZE)
        return 0x6700;
    memcpy(cert_in + cert_in_len, data, len);
    cert_in_len += len;
    cert_in_complete = p1 == 1;
    return 0x9000;
}

int SDSCListDevs(char *drives, int *drives_len, int *drive_num)
{
    snprintf(drives, *drives_len < 16 ? *drives_len : 16, "RV0:");
    *drives_len = 5;
    *drive_num = 1;
    return 0;
}

int SDSCConnectDev(const char *drive, intptr_t *device)
{
    const char *chosen = getenv("RENNOVIA_CARD");
    Card *c = &cards[chosen != NULL && (strcmp(chosen, "2") == 0 || strcmp(chosen, "3") == 0) ? chosen[0] - '1' : 0];

    if (!load_card(c))
        return 1;
    card = c;
    cert_sent = cert_in_len = cert_in_complete = 0;
    *device = 1;
    return 0;
}

int SDSCDisconnectDev(intptr_t device)
{
    return 0;
}

int SDSCResetController(intptr_t device, int power_mode)
{
    return 0;
}

int SDSCTransmitEx(intptr_t device, const unsigned char *command, int command_len, int time_out_mode,
                   unsigned char *out, int *out_len)
{
    const unsigned char *data = command + 5;
    int len = command_len > 5 ? command[4] : 0, n = 0, sw = 0x9000, index;
    unsigned char p1 = command[2];

    if (card == NULL || device != 1 || command_len < 5 || *out_len < 258)
        return 1;
    switch (command[1]) {
    case 0xB0:
        n = card_info(out);
        break;
    case 0xD2:
        n = card->cert_len - cert_sent < CERT_BLOCK_SIZE ? card->cert_len - cert_sent : CERT_BLOCK_SIZE;
        memcpy(out, card->cert + cert_sent, n);
        cert_sent += n;
        if (n == 0)
            sw = 0x6A82, cert_sent = 0;
        break;
    case 0xD0:
        n = create_value(p1, data, len, out, &sw);
        break;
    case 0xDA:
        if (card->has_last_debit)
            memcpy(out, card->last_debit, n = VALUE_SIZE);
        else
            sw = 0x6A82;
        break;
    case 0xD4:
        sw = input_certificate(p1, data, len);
        break;
    case 0xD6:
        sw = load_value(data, len);
        break;
    case 0xB2:
        index = len == 2 ? get(data, 2) : -1;
        if (p1 > 1 || index < 0)
            sw = 0x6A86;
        else if (index >= card->log_count[p1])
            sw = 0x6A82;
        else
            memcpy(out, card->logs[p1][index], n = LOG_ENTRY_SIZE);
        break;
    default:
        sw = 0x6D00;
    }
    out[n] = sw >> 8;
    out[n + 1] = sw & 0xFF;
    *out_len = n + 2;
    return 0;
}
