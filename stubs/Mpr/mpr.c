/*
 * Stand-in for mpr.dll, the Windows Networking (WNet) API the helper's NetworkShareAccesser calls
 * (its own P/Invoke declarations stay; Mono maps the DLL here with the dllmap in App.config).
 * There are no SMB shares here. The shares that exist, with the one account each accepts, are
 * named in the environment variable SYNCFOLDER_SHARES:
 *     \\server\share|user|password;\\server\other|user2|pw2
 * and the remembered drive mappings (what Explorer lists as mapped drives) in SYNCFOLDER_MAPPED:
 *     Z:=\\server\share;Y:=\\server\other
 * Connections made with WNetAddConnection2 live as long as the process. Each log-on and log-off is
 * written to standard error as "[mpr] <call> <share> <user>: <result>". The folder behind a share
 * is the one Mono's MONO_IOMAP=all makes of its path: \\srv\share is /srv/share.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define NO_ERROR 0
#define ERROR_BAD_NETPATH 53
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NOT_CONNECTED 2250

typedef struct {
    int32_t dwScope, dwType, dwDisplayType, dwUsage;
    char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

#define MAX_CONNECTIONS 64
static char *connections[MAX_CONNECTIONS];

/* Finds the entry for key (before the first separator) in a ';'-list; copies the entry. */
static int find_entry(const char *list, const char *key, char sep, char *entry, size_t size)
{
    size_t keylen = strlen(key);
    while (list && *list) {
        const char *end = strchr(list, ';');
        size_t len = end ? (size_t)(end - list) : strlen(list);
        if (len > keylen && list[keylen] == sep && strncasecmp(list, key, keylen) == 0 && len < size) {
            memcpy(entry, list, len);
            entry[len] = 0;
            return 1;
        }
        list = end ? end + 1 : NULL;
    }
    return 0;
}

static int connected(const char *name)
{
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (connections[i] && strcasecmp(connections[i], name) == 0)
            return i;
    return -1;
}

static int add_connection(NETRESOURCE *resource, const char *password, const char *user, uint32_t flags)
{
    char entry[1024];
    (void)flags;
    if (!resource || !resource->lpRemoteName || !find_entry(getenv("SYNCFOLDER_SHARES"), resource->lpRemoteName, '|', entry, sizeof entry))
        return ERROR_BAD_NETPATH;
    if (connected(resource->lpRemoteName) >= 0)
        return ERROR_ALREADY_ASSIGNED;
    char *account = strchr(entry, '|') + 1;
    char *secret = strchr(account, '|');
    if (!secret)
        return ERROR_LOGON_FAILURE;
    *secret++ = 0;
    if (!user || !password || strcasecmp(account, user) != 0 || strcmp(secret, password) != 0)
        return ERROR_LOGON_FAILURE;
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (!connections[i]) {
            connections[i] = strdup(resource->lpRemoteName);
            return NO_ERROR;
        }
    return ERROR_ALREADY_ASSIGNED;
}

int WNetAddConnection2(NETRESOURCE *resource, const char *password, const char *user, uint32_t flags)
{
    int ret = add_connection(resource, password, user, flags);
    fprintf(stderr, "[mpr] WNetAddConnection2 %s %s: %d\n", resource && resource->lpRemoteName ? resource->lpRemoteName : "(null)", user ? user : "(null)", ret);
    return ret;
}

int WNetCancelConnection2(const char *name, uint32_t flags, int force)
{
    (void)flags;
    (void)force;
    int i = name ? connected(name) : -1;
    fprintf(stderr, "[mpr] WNetCancelConnection2 %s: %d\n", name ? name : "(null)", i < 0 ? ERROR_NOT_CONNECTED : NO_ERROR);
    if (i < 0)
        return ERROR_NOT_CONNECTED;
    free(connections[i]);
    connections[i] = NULL;
    return NO_ERROR;
}

typedef struct { const char *next; } ENUM;

int WNetOpenEnum(int32_t scope, int32_t type, int32_t usage, void *resource, void **handle)
{
    (void)scope; (void)type; (void)usage;
    ENUM *e = malloc(sizeof *e);
    /* Only the top level exists: a mapping is never a container. */
    e->next = resource ? NULL : getenv("SYNCFOLDER_MAPPED");
    *handle = e;
    return NO_ERROR;
}

/* Writes as many mappings as fit: the structures first, their strings behind them. */
int WNetEnumResource(void *handle, int32_t *count, void *buffer, int32_t *bufferSize)
{
    ENUM *e = handle;
    int32_t n = 0;
    char *strings = (char *)buffer + *bufferSize;
    while (e->next && *e->next && (*count < 0 || n < *count)) {
        const char *end = strchr(e->next, ';');
        size_t len = end ? (size_t)(end - e->next) : strlen(e->next);
        const char *eq = memchr(e->next, '=', len);
        if (eq) {
            size_t local = (size_t)(eq - e->next), remote = len - local - 1;
            char *structEnd = (char *)buffer + (n + 1) * sizeof(NETRESOURCE);
            if (strings - (local + 1) - (remote + 1) < structEnd)
                return n ? NO_ERROR : ERROR_MORE_DATA;
            NETRESOURCE *r = (NETRESOURCE *)buffer + n++;
            memset(r, 0, sizeof *r);
            r->dwScope = 3;  /* RESOURCE_REMEMBERED */
            r->dwType = 1;   /* RESOURCETYPE_DISK */
            r->dwUsage = 1;  /* RESOURCEUSAGE_CONNECTABLE */
            strings -= remote + 1;
            memcpy(strings, eq + 1, remote);
            strings[remote] = 0;
            r->lpRemoteName = strings;
            strings -= local + 1;
            memcpy(strings, e->next, local);
            strings[local] = 0;
            r->lpLocalName = strings;
        }
        e->next = end ? end + 1 : NULL;
    }
    *count = n;
    return n ? NO_ERROR : ERROR_NO_MORE_ITEMS;
}

int WNetCloseEnum(void *handle)
{
    free(handle);
    return NO_ERROR;
}
