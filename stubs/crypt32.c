/*
 * Stand-in for Windows' data protection in Crypt32.dll (CryptProtectData, CryptUnprotectData), which is
 * not on these machines. Built as libCrypt32.so. It encrypts for real with AES-256-GCM from libcrypto:
 * the key is derived from a secret of this machine (CRYPTPROTECT_LOCAL_MACHINE: its machine id) or of
 * this user (a random key kept in ~/.garsalio-data-protection-key) and from the optional entropy.
 * The output blob carries its store, nonce and tag; decryption fails for another entropy, another
 * machine's or user's data, or altered data. The output blob is allocated here, as Windows does.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>

typedef struct { int cbData; unsigned char *pbData; } DATA_BLOB;

enum { LOCAL_MACHINE = 0x4, MACHINE_STORE = 1, USER_STORE = 2, HEADER = 2, NONCE = 12, TAG = 16 };

static int read_file(const char *path, unsigned char *buf, int cap)
{
	int fd = open(path, O_RDONLY), n = -1;
	if (fd >= 0) {
		n = read(fd, buf, cap);
		close(fd);
	}
	return n;
}

static int user_secret(unsigned char *buf, int cap)
{
	char path[4096];
	const char *home = getenv("HOME");
	snprintf(path, sizeof path, "%s/.garsalio-data-protection-key", home ? home : ".");
	int n = read_file(path, buf, cap);
	if (n > 0) return n;
	unsigned char key[32];
	int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
	if (fd >= 0) {
		int ok = RAND_bytes(key, sizeof key) == 1 && write(fd, key, sizeof key) == sizeof key;
		close(fd);
		if (!ok) unlink(path);
	}
	return read_file(path, buf, cap);
}

static int derive_key(int store, const DATA_BLOB *entropy, unsigned char key[32])
{
	unsigned char secret[64];
	int n = store == MACHINE_STORE ? read_file("/etc/machine-id", secret, sizeof secret) : user_secret(secret, sizeof secret);
	if (n <= 0 && store == MACHINE_STORE) n = read_file("/var/lib/dbus/machine-id", secret, sizeof secret);
	if (n <= 0) return 0;
	int size = entropy && entropy->cbData > 0 ? entropy->cbData : 0;
	unsigned char *message = malloc(size + 1);
	unsigned int len = 32;
	message[0] = store;
	if (size) memcpy(message + 1, entropy->pbData, size);
	int ok = HMAC(EVP_sha256(), secret, n, message, size + 1, key, &len) != NULL;
	free(message);
	return ok;
}

/* Runs AES-256-GCM over in; the header is authenticated with the data. */
static int gcm(int encrypt, const unsigned char *key, const unsigned char *header, unsigned char *nonce,
	unsigned char *tag, const unsigned char *in, int len, unsigned char *out)
{
	EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
	int n = 0, ok = EVP_CipherInit_ex(c, EVP_aes_256_gcm(), NULL, key, nonce, encrypt)
		&& EVP_CipherUpdate(c, NULL, &n, header, HEADER)
		&& (len == 0 || EVP_CipherUpdate(c, out, &n, in, len))
		&& (encrypt || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, TAG, tag))
		&& EVP_CipherFinal_ex(c, out + n, &n)
		&& (!encrypt || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, TAG, tag));
	EVP_CIPHER_CTX_free(c);
	return ok;
}

int CryptProtectData(DATA_BLOB *in, const char *description, DATA_BLOB *entropy, void *reserved, void *prompt,
	int flags, DATA_BLOB *out)
{
	unsigned char key[32];
	int store = flags & LOCAL_MACHINE ? MACHINE_STORE : USER_STORE;
	if (!in || !out || in->cbData < 0 || !derive_key(store, entropy, key))
		return 0;
	unsigned char *o = malloc(HEADER + NONCE + TAG + in->cbData + 1);
	o[0] = 'G';
	o[1] = store;
	if (RAND_bytes(o + HEADER, NONCE) != 1
		|| !gcm(1, key, o, o + HEADER, o + HEADER + NONCE, in->pbData, in->cbData, o + HEADER + NONCE + TAG)) {
		free(o);
		return 0;
	}
	out->pbData = o;
	out->cbData = HEADER + NONCE + TAG + in->cbData;
	return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *description, DATA_BLOB *entropy, void *reserved, void *prompt,
	int flags, DATA_BLOB *out)
{
	unsigned char key[32];
	if (!in || !out || in->cbData < HEADER + NONCE + TAG || in->pbData[0] != 'G'
		|| !derive_key(in->pbData[1], entropy, key))
		return 0;
	int len = in->cbData - HEADER - NONCE - TAG;
	unsigned char *o = malloc(len + 1);
	if (!gcm(0, key, in->pbData, in->pbData + HEADER, in->pbData + HEADER + NONCE, in->pbData + HEADER + NONCE + TAG,
		len, o)) {
		free(o);
		return 0;
	}
	out->pbData = o;
	out->cbData = len;
	return 1;
}
