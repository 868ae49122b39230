/*
 * Stand-in for the native IPAddressLookup.dll (not part of the product): lists the
 * machine's IPv4 adapter addresses for the library's P/Invoke calls
 *   HRESULT Load(void);
 *   HRESULT FindNext(BSTR *address, BSTR *name, BOOL *nextOneFound);
 * Load() takes a snapshot with getifaddrs (loopback interfaces and interfaces without
 * an IPv4 address are skipped, as an adapter list on the original platform has no
 * loopback adapter). Each FindNext hands out the next address and interface name as
 * BSTRs (malloc'ed: 4-byte byte length, UTF-16LE text, 2-byte NUL; pointer to the text)
 * and found = 1; after the last one found = 0 and both strings are empty BSTRs.
 * Build: gcc -shared -fPIC -O2 -o libIPAddressLookup.so IPAddressLookup.c
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define E_POINTER ((int32_t)0x80004003)

struct entry { char address[INET_ADDRSTRLEN]; char name[IF_NAMESIZE + 1]; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct entry *entries;
static int entry_count;
static int next_index;

/* ASCII/UTF-8 bytes (interface names and dotted addresses are ASCII) to a BSTR. */
static uint16_t *make_bstr(const char *text)
{
    size_t n = strlen(text);
    unsigned char *block = malloc(4 + 2 * n + 2);
    uint32_t bytes = (uint32_t)(2 * n);
    uint16_t *chars;
    size_t i;
    if (!block)
        return NULL;
    memcpy(block, &bytes, 4);
    chars = (uint16_t *)(block + 4);
    for (i = 0; i < n; i++)
        chars[i] = (unsigned char)text[i];
    chars[n] = 0;
    return chars;
}

int32_t Load(void)
{
    struct ifaddrs *list, *ifa;
    int count = 0;
    struct entry *fresh;

    if (getifaddrs(&list) != 0)
        return E_FAIL;
    for (ifa = list; ifa; ifa = ifa->ifa_next)
        if (ifa->ifa_addr && ifa->ifa_addr->sa_family == AF_INET && !(ifa->ifa_flags & IFF_LOOPBACK))
            count++;
    fresh = calloc(count ? count : 1, sizeof(struct entry));
    if (!fresh) {
        freeifaddrs(list);
        return E_OUTOFMEMORY;
    }
    count = 0;
    for (ifa = list; ifa; ifa = ifa->ifa_next) {
        if (!ifa->ifa_addr || ifa->ifa_addr->sa_family != AF_INET || (ifa->ifa_flags & IFF_LOOPBACK))
            continue;
        inet_ntop(AF_INET, &((struct sockaddr_in *)ifa->ifa_addr)->sin_addr,
                  fresh[count].address, sizeof fresh[count].address);
        strncpy(fresh[count].name, ifa->ifa_name, IF_NAMESIZE);
        count++;
    }
    freeifaddrs(list);

    pthread_mutex_lock(&lock);
    free(entries);
    entries = fresh;
    entry_count = count;
    next_index = 0;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

int32_t FindNext(uint16_t **address, uint16_t **name, int32_t *nextOneFound)
{
    const char *a = "", *n = "";
    int found = 0;
    if (!address || !name || !nextOneFound)
        return E_POINTER;
    pthread_mutex_lock(&lock);
    if (next_index < entry_count) {
        a = entries[next_index].address;
        n = entries[next_index].name;
        next_index++;
        found = 1;
    }
    *address = make_bstr(a);
    *name = make_bstr(n);
    pthread_mutex_unlock(&lock);
    *nextOneFound = found;
    if (!*address || !*name)
        return E_OUTOFMEMORY;
    return S_OK;
}
