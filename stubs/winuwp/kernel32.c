/* Stand-in for the two kernel32 functions the UWP builder imports: the file-system redirection switch and the package full name. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <openssl/evp.h>

typedef struct __attribute__((packed))
{
	uint32_t reserved;
	uint32_t processorArchitecture;
	uint64_t version;
	const uint16_t *name;
	const uint16_t *publisher;
	const uint16_t *resourceId;
	const uint16_t *publisherId;
} PACKAGE_ID;

int Wow64EnableWow64FsRedirection(int enable)
{
	return 1;
}

static void narrow(const uint16_t *s, char *out, size_t size)
{
	size_t n = 0;
	for (; s && *s && n + 1 < size; s++) out[n++] = *s < 0x80 ? (char)*s : '_';
	out[n] = 0;
}

/* The publisher id: the first 8 bytes of the SHA-256 of the UTF-16LE publisher, as 13 base32 letters. */
static void publisher_id(const uint16_t *publisher, char *out)
{
	static const char *alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
	size_t len = 0;
	while (publisher && publisher[len]) len++;
	unsigned char hash[EVP_MAX_MD_SIZE];
	unsigned int hash_len = 0;
	EVP_Digest(publisher, len * 2, hash, &hash_len, EVP_sha256(), NULL);
	uint64_t bits = 0;
	for (int i = 0; i < 8; i++) bits = (bits << 8) | hash[i];
	for (int i = 0; i < 13; i++)
	{
		int shift = 59 - 5 * i;
		out[i] = alphabet[(shift >= 0 ? bits >> shift : bits << -shift) & 31];
	}
	out[13] = 0;
}

int PackageFullNameFromId(const PACKAGE_ID *id, uint32_t *length, char *fullName)
{
	const char *arch = id->processorArchitecture == 0 ? "x86" : id->processorArchitecture == 5 ? "arm"
		: id->processorArchitecture == 9 ? "x64" : id->processorArchitecture == 12 ? "arm64" : "neutral";
	char name[256], resource[256], pub[14], result[600];
	narrow(id->name, name, sizeof name);
	narrow(id->resourceId, resource, sizeof resource);
	publisher_id(id->publisher, pub);
	int n = snprintf(result, sizeof result, "%s_%u.%u.%u.%u_%s_%s_%s", name,
		(unsigned)(id->version >> 48), (unsigned)(id->version >> 32) & 0xffff,
		(unsigned)(id->version >> 16) & 0xffff, (unsigned)id->version & 0xffff, arch, resource, pub);
	if ((uint32_t)n + 1 > *length)
	{
		*length = n + 1;
		return 122;
	}
	memcpy(fullName, result, n + 1);
	*length = n + 1;
	return 0;
}
