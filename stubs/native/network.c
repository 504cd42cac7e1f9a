/* Stand-in for the Windows network API that DriveMountMPR (mpr.dll) and UNCAccessWithCredentials
   (netapi32.dll) call. The build compiles this file twice, into libmpr.so and libnetapi32.so beside
   the exe, where Mono finds them for those DLL names. It reaches no server: it keeps the table of
   connected shares in memory and answers as the API does, 0 for a good call and the Windows error
   code for a bad one. */
#include <stdint.h>
#include <string.h>

#define ERROR_BAD_NET_NAME 67
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_INVALID_LEVEL 124
#define ERROR_BAD_DEVICE 1200
#define ERROR_NOT_CONNECTED 2250 /* NERR_UseNotFound has the same number */
#define USE_REMOTE_PARMNUM 2
#define MAX_PATH 260
#define MAX_USES 64

typedef struct {
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    const char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEA;

typedef struct {
    const uint16_t *ui2_local, *ui2_remote, *ui2_password;
    uint32_t ui2_status, ui2_asg_type, ui2_refcount, ui2_usecount;
    const uint16_t *ui2_username, *ui2_domainname;
} USE_INFO_2;

static char drives[26][MAX_PATH]; /* the share on A: to Z:, empty where there is none */
static char uses[MAX_USES][MAX_PATH]; /* the shares connected without a drive */

/* \\server\share, with both parts given */
static int is_unc(const char *path)
{
    const char *share;
    if (path == NULL || strlen(path) >= MAX_PATH || path[0] != '\\' || path[1] != '\\')
        return 0;
    share = strchr(path + 2, '\\');
    return share != NULL && share > path + 2 && share[1] != '\0';
}

/* 0 to 25 for "A:" to "Z:", else -1 */
static int drive_index(const char *name)
{
    int letter;
    if (name == NULL || strlen(name) != 2 || name[1] != ':')
        return -1;
    letter = name[0] & ~0x20;
    return letter >= 'A' && letter <= 'Z' ? letter - 'A' : -1;
}

/* a UTF-16 string as ASCII, '?' for what is not ASCII, cut at MAX_PATH */
static const char *narrow(const uint16_t *text, char *out)
{
    int i;
    if (text == NULL)
        return NULL;
    for (i = 0; text[i] != 0 && i < MAX_PATH - 1; i++)
        out[i] = text[i] < 128 ? (char)text[i] : '?';
    out[i] = '\0';
    return out;
}

int WNetAddConnection2A(NETRESOURCEA *resource, const char *password, const char *username, uint32_t flags)
{
    int drive = drive_index(resource->lpLocalName);
    if (!is_unc(resource->lpRemoteName))
        return ERROR_BAD_NET_NAME;
    if (drive < 0)
        return ERROR_BAD_DEVICE;
    if (drives[drive][0] != '\0')
        return ERROR_ALREADY_ASSIGNED;
    strcpy(drives[drive], resource->lpRemoteName);
    return 0;
}

int WNetCancelConnection2A(const char *name, uint32_t flags, int force)
{
    int drive = drive_index(name);
    if (drive < 0 || drives[drive][0] == '\0')
        return ERROR_NOT_CONNECTED;
    drives[drive][0] = '\0';
    return 0;
}

int NetUseAdd(const uint16_t *server, uint32_t level, USE_INFO_2 *info, uint32_t *parm_error)
{
    char remote[MAX_PATH];
    int i;
    if (level != 2)
        return ERROR_INVALID_LEVEL;
    if (!is_unc(narrow(info->ui2_remote, remote))) {
        *parm_error = USE_REMOTE_PARMNUM;
        return ERROR_BAD_NET_NAME;
    }
    for (i = 0; i < MAX_USES && uses[i][0] != '\0'; i++)
        ;
    if (i == MAX_USES)
        return ERROR_ALREADY_ASSIGNED;
    strcpy(uses[i], remote);
    return 0;
}

int NetUseDel(const uint16_t *server, const uint16_t *use_name, uint32_t force)
{
    char name[MAX_PATH];
    int i;
    if (narrow(use_name, name) == NULL)
        return ERROR_NOT_CONNECTED;
    for (i = 0; i < MAX_USES; i++) {
        if (uses[i][0] != '\0' && strcmp(uses[i], name) == 0) {
            uses[i][0] = '\0';
            return 0;
        }
    }
    return ERROR_NOT_CONNECTED;
}
