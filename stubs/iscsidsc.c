/*
 * Stand-in for the Windows iSCSI initiator (iscsidsc.dll), the service control manager calls of
 * advapi32.dll and WideCharToMultiByte of kernel32.dll, as IscsiMate calls them through
 * NativeIscsi and WindowsServiceHelper. It is not the initiator: it lets the program's own code run
 * on Linux, where the test project compiles this file into its output under each of those three
 * names, and .NET loads a file of that name for the DllImport.
 *
 * Everything lives in memory: the discovery portals, the "network" (the targets behind an address
 * and port, their disk count and CHAP account, set only through StandInReset and StandInAddTarget,
 * which only tests call), the sessions, the start-at-boot records and the MSiSCSI service (stopped,
 * manual start). Layouts are those NativeIscsi declares; strings are UTF-16; a short buffer answers
 * 122 with the size needed; a record to remove that is not there answers 1168; where the DllImport
 * has SetLastError, the error goes to errno.
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <uchar.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_ITEMS 64
#define SUCCESS 0u
#define ERROR_INSUFFICIENT_BUFFER 122u
#define ERROR_ALREADY_EXISTS 183u
#define ERROR_NOT_FOUND 1168u
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_NETWORK_UNREACHABLE 1231u
#define TARGET_ALREADY_LOGGED_IN 0xEFFF003Fu
#define LOGIN_AUTH_FAILED 0xEFFF0009u
#define ANY_INITIATOR_PORT 0xFFFFFFFFu
#define AUTH_TYPE_CHAP 1
#define OPTION_USERNAME 0x20u
#define OPTION_PASSWORD 0x40u

static const char16_t INITIATOR[] = u"ROOT\\ISCSIPRT\\0000_0";

typedef struct { uint64_t AdapterUnique, AdapterSpecific; } UniqueSessionId;

typedef struct {
    char16_t SymbolicName[256], Address[256];
    uint16_t Socket;
} TargetPortal;

typedef struct {
    char16_t InitiatorName[256];
    uint32_t InitiatorPortNumber;
    char16_t SymbolicName[256], Address[256];
    uint16_t Socket;
} TargetPortalInfo;

typedef struct {
    uint32_t Version, InformationSpecified, LoginFlags;
    int32_t AuthType, HeaderDigest, DataDigest;
    uint32_t MaximumConnections, DefaultTime2Wait, DefaultTime2Retain, UsernameLength, PasswordLength;
    unsigned char *Username, *Password;
} LoginOptions;

typedef struct {
    char16_t TargetName[224];
    uint8_t IsInformationalSession;
    char16_t InitiatorInstance[256];
    uint32_t InitiatorPortNumber;
    TargetPortal TargetPortal;
    uint64_t SecurityFlags;
    void *Mappings;
    LoginOptions LoginOptions;
} PersistentLoginInfo;

typedef struct {
    UniqueSessionId ConnectionId;
    char16_t *InitiatorAddress, *TargetAddress;
    uint16_t InitiatorSocket, TargetSocket;
    uint8_t Cid[2];
} ConnectionInfo;

typedef struct {
    UniqueSessionId SessionId;
    char16_t *InitiatorName, *TargetNodeName, *TargetName;
    uint8_t Isid[6], Tsid[2];
    uint32_t ConnectionCount;
    ConnectionInfo *Connections;
} SessionInfo;

typedef struct {
    uint32_t ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode,
        CheckPoint, WaitHint;
} ServiceStatus;

typedef struct {
    char16_t address[256], iqn[224];
    uint16_t port;
    uint32_t disks;
    int has_chap;
    char chap_user[256], chap_secret[256];
} Target;

typedef struct {
    UniqueSessionId id;
    const Target *target;
} Session;

typedef struct {
    PersistentLoginInfo info;
    unsigned char username[256];
} Record;

static Target targets[MAX_ITEMS];
static TargetPortal portals[MAX_ITEMS];
static Session sessions[MAX_ITEMS];
static Record records[MAX_ITEMS];
static int target_count, portal_count, session_count, record_count;
static uint64_t next_session_id = 1;
static int service_running;
static uint32_t service_start_type = 3; /* SERVICE_DEMAND_START */

static size_t u16len(const char16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

static char16_t fold(char16_t c) { return c >= u'A' && c <= u'Z' ? (char16_t)(c - u'A' + u'a') : c; }

/* Case-insensitive for ASCII, as the initiator compares names and addresses; null equals "". */
static int same(const char16_t *a, const char16_t *b)
{
    size_t i = 0;
    if (!a) a = u"";
    if (!b) b = u"";
    for (; a[i] && b[i]; i++)
        if (fold(a[i]) != fold(b[i])) return 0;
    return a[i] == b[i];
}

static void copy16(char16_t *dst, size_t capacity, const char16_t *src)
{
    size_t n = u16len(src);
    if (n >= capacity) n = capacity - 1;
    if (n) memcpy(dst, src, n * sizeof(char16_t));
    dst[n] = 0;
}

/* Writes at most capacity bytes when out is set; returns the bytes the whole text needs. */
static int to_utf8(const char16_t *text, int count, char *out, int capacity)
{
    int needed = 0;
    for (int i = 0; i < count; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        unsigned char bytes[4];
        int n = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n == 1) bytes[0] = (unsigned char)c;
        else {
            for (int k = n - 1; k > 0; k--, c >>= 6) bytes[k] = (unsigned char)(0x80 | (c & 0x3F));
            bytes[0] = (unsigned char)((n == 2 ? 0xC0 : n == 3 ? 0xE0 : 0xF0) | c);
        }
        for (int k = 0; k < n; k++, needed++)
            if (out && needed < capacity) out[needed] = (char)bytes[k];
    }
    return needed;
}

static int server_at(const char16_t *address, uint16_t port)
{
    for (int i = 0; i < target_count; i++)
        if (same(targets[i].address, address) && targets[i].port == port) return 1;
    return 0;
}

static int find_portal(const TargetPortal *portal)
{
    for (int i = 0; i < portal_count; i++)
        if (same(portals[i].Address, portal->Address) && portals[i].Socket == portal->Socket) return i;
    return -1;
}

static Session *session_of(const char16_t *iqn)
{
    for (int i = 0; i < session_count; i++)
        if (same(sessions[i].target->iqn, iqn)) return &sessions[i];
    return 0;
}

/* Writes a list of strings, each ended by a NUL and the list by one more, sized in characters. */
static uint32_t report_multi_sz(const char16_t *const *items, int count, uint32_t *size, char16_t *buffer)
{
    uint32_t needed = 1;
    for (int i = 0; i < count; i++) needed += (uint32_t)u16len(items[i]) + 1;
    if (count == 0) needed = 0;
    if (!buffer || *size < needed) {
        *size = needed;
        return needed ? ERROR_INSUFFICIENT_BUFFER : SUCCESS;
    }
    for (int i = 0; i < count; i++) {
        size_t n = u16len(items[i]) + 1;
        memcpy(buffer, items[i], n * sizeof(char16_t));
        buffer += n;
    }
    if (count) *buffer = 0;
    *size = needed;
    return SUCCESS;
}

EXPORT void StandInReset(void)
{
    target_count = portal_count = session_count = record_count = 0;
    service_running = 0;
    service_start_type = 3;
}

/* A chapUser of null means the target takes logins without authentication. */
EXPORT void StandInAddTarget(const char16_t *address, int port, const char16_t *iqn, int disks,
    const char16_t *chapUser, const char16_t *chapSecret)
{
    Target *t = &targets[target_count++];
    memset(t, 0, sizeof *t);
    copy16(t->address, 256, address);
    copy16(t->iqn, 224, iqn);
    t->port = (uint16_t)port;
    t->disks = (uint32_t)disks;
    t->has_chap = chapUser != 0;
    if (t->has_chap) {
        to_utf8(chapUser, (int)u16len(chapUser), t->chap_user, 255);
        to_utf8(chapSecret, (int)u16len(chapSecret), t->chap_secret, 255);
    }
}

EXPORT uint32_t AddIScsiSendTargetPortalW(const char16_t *initiator, uint32_t initiatorPort, void *options,
    uint64_t securityFlags, TargetPortal *portal)
{
    if (find_portal(portal) >= 0) return ERROR_ALREADY_EXISTS;
    if (!server_at(portal->Address, portal->Socket)) return ERROR_NETWORK_UNREACHABLE;
    portals[portal_count++] = *portal;
    return SUCCESS;
}

EXPORT uint32_t RefreshIScsiSendTargetPortalW(const char16_t *initiator, uint32_t initiatorPort,
    TargetPortal *portal)
{
    return server_at(portal->Address, portal->Socket) ? SUCCESS : ERROR_NETWORK_UNREACHABLE;
}

EXPORT uint32_t RemoveIScsiSendTargetPortalW(const char16_t *initiator, uint32_t initiatorPort,
    TargetPortal *portal)
{
    int i = find_portal(portal);
    if (i < 0) return ERROR_NOT_FOUND;
    portals[i] = portals[--portal_count];
    return SUCCESS;
}

/* The targets that the discovery portals lead to, each name once. */
EXPORT uint32_t ReportIScsiTargetsW(uint8_t forceUpdate, uint32_t *size, char16_t *buffer)
{
    const char16_t *names[MAX_ITEMS];
    int count = 0;
    for (int i = 0; i < target_count; i++) {
        int listed = 0;
        for (int k = 0; k < count; k++) listed |= same(names[k], targets[i].iqn);
        TargetPortal at = { .Socket = targets[i].port };
        copy16(at.Address, 256, targets[i].address);
        if (!listed && find_portal(&at) >= 0) names[count++] = targets[i].iqn;
    }
    return report_multi_sz(names, count, size, buffer);
}

/* Sized by a portal count, not bytes. */
EXPORT uint32_t ReportIScsiSendTargetPortalsW(uint32_t *count, TargetPortalInfo *info)
{
    if (!info || *count < (uint32_t)portal_count) {
        *count = (uint32_t)portal_count;
        return portal_count ? ERROR_INSUFFICIENT_BUFFER : SUCCESS;
    }
    for (int i = 0; i < portal_count; i++) {
        memset(&info[i], 0, sizeof info[i]);
        copy16(info[i].InitiatorName, 256, INITIATOR);
        info[i].InitiatorPortNumber = ANY_INITIATOR_PORT;
        copy16(info[i].Address, 256, portals[i].Address);
        info[i].Socket = portals[i].Socket;
    }
    *count = (uint32_t)portal_count;
    return SUCCESS;
}

static int credentials_match(const Target *target, const LoginOptions *options)
{
    if (!target->has_chap) return 1;
    if (!options || options->AuthType != AUTH_TYPE_CHAP
        || (options->InformationSpecified & (OPTION_USERNAME | OPTION_PASSWORD)) != (OPTION_USERNAME | OPTION_PASSWORD))
        return 0;
    return options->UsernameLength == strlen(target->chap_user)
        && options->PasswordLength == strlen(target->chap_secret)
        && memcmp(options->Username, target->chap_user, options->UsernameLength) == 0
        && memcmp(options->Password, target->chap_secret, options->PasswordLength) == 0;
}

/* With isPersistent set, only a start-at-boot record is stored and nothing logs in. */
EXPORT uint32_t LoginIScsiTargetW(const char16_t *targetName, uint8_t isInformational, const char16_t *initiator,
    uint32_t initiatorPort, TargetPortal *portal, uint64_t securityFlags, void *mappings, LoginOptions *options,
    uint32_t keySize, char *key, uint8_t isPersistent, UniqueSessionId *sessionId, UniqueSessionId *connectionId)
{
    if (isPersistent) {
        if (record_count == MAX_ITEMS) return ERROR_INSUFFICIENT_BUFFER;
        Record *r = &records[record_count++];
        memset(r, 0, sizeof *r);
        copy16(r->info.TargetName, 224, targetName);
        copy16(r->info.InitiatorInstance, 256, initiator ? initiator : INITIATOR);
        r->info.InitiatorPortNumber = initiatorPort;
        if (portal) r->info.TargetPortal = *portal;
        r->info.SecurityFlags = securityFlags;
        if (options) {
            r->info.LoginOptions = *options;
            r->info.LoginOptions.UsernameLength = options->UsernameLength < 256 ? options->UsernameLength : 0;
            if (r->info.LoginOptions.UsernameLength)
                memcpy(r->username, options->Username, r->info.LoginOptions.UsernameLength);
            r->info.LoginOptions.PasswordLength = 0;
        }
        return SUCCESS;
    }

    const Target *target = 0;
    for (int i = 0; i < target_count && !target; i++)
        if (same(targets[i].iqn, targetName)
            && (!portal || (same(targets[i].address, portal->Address) && targets[i].port == portal->Socket)))
            target = &targets[i];
    if (!target) return ERROR_NOT_FOUND;
    if (!credentials_match(target, options)) return LOGIN_AUTH_FAILED;
    if (session_of(targetName)) return TARGET_ALREADY_LOGGED_IN;
    if (session_count == MAX_ITEMS) return ERROR_INSUFFICIENT_BUFFER;

    Session *s = &sessions[session_count++];
    s->id.AdapterUnique = next_session_id++;
    s->id.AdapterSpecific = 0x1000 + s->id.AdapterUnique;
    s->target = target;
    *sessionId = s->id;
    *connectionId = (UniqueSessionId){ s->id.AdapterUnique, s->id.AdapterSpecific + 1 };
    return SUCCESS;
}

static Session *find_session(const UniqueSessionId *id)
{
    for (int i = 0; i < session_count; i++)
        if (sessions[i].id.AdapterUnique == id->AdapterUnique && sessions[i].id.AdapterSpecific == id->AdapterSpecific)
            return &sessions[i];
    return 0;
}

EXPORT uint32_t LogoutIScsiTarget(UniqueSessionId *id)
{
    Session *s = find_session(id);
    if (!s) return ERROR_NOT_FOUND;
    *s = sessions[--session_count];
    return SUCCESS;
}

EXPORT uint32_t GetDevicesForIScsiSessionW(UniqueSessionId *id, uint32_t *count, void *devices)
{
    Session *s = find_session(id);
    if (!s) return ERROR_NOT_FOUND;
    uint32_t capacity = *count;
    *count = s->target->disks;
    return capacity < s->target->disks || (!devices && s->target->disks) ? ERROR_INSUFFICIENT_BUFFER : SUCCESS;
}

/* The session entries, then one connection entry each, then the strings they point to. */
EXPORT uint32_t GetIScsiSessionListW(uint32_t *size, uint32_t *count, SessionInfo *buffer)
{
    uint32_t needed = 0;
    for (int i = 0; i < session_count; i++)
        needed += sizeof(SessionInfo) + sizeof(ConnectionInfo)
            + (uint32_t)(sizeof INITIATOR + (u16len(sessions[i].target->iqn) + 1 + u16len(sessions[i].target->address) + 1)
                * sizeof(char16_t));
    *count = (uint32_t)session_count;
    if (!buffer || *size < needed) {
        *size = needed;
        return needed ? ERROR_INSUFFICIENT_BUFFER : SUCCESS;
    }
    ConnectionInfo *connections = (ConnectionInfo *)(buffer + session_count);
    char16_t *text = (char16_t *)(connections + session_count);
    memset(buffer, 0, needed);
    for (int i = 0; i < session_count; i++) {
        const Target *t = sessions[i].target;
        SessionInfo *info = &buffer[i];
        info->SessionId = sessions[i].id;
        info->InitiatorName = text;
        copy16(text, 256, INITIATOR);
        text += u16len(INITIATOR) + 1;
        info->TargetNodeName = text;
        copy16(text, 224, t->iqn);
        text += u16len(t->iqn) + 1;
        info->ConnectionCount = 1;
        info->Connections = &connections[i];
        connections[i].ConnectionId = (UniqueSessionId){ sessions[i].id.AdapterUnique, sessions[i].id.AdapterSpecific + 1 };
        connections[i].TargetAddress = text;
        connections[i].TargetSocket = t->port;
        copy16(text, 256, t->address);
        text += u16len(t->address) + 1;
    }
    *size = needed;
    return SUCCESS;
}

/* The count comes first and the byte size last; username bytes follow the records. */
EXPORT uint32_t ReportIScsiPersistentLoginsW(uint32_t *count, PersistentLoginInfo *buffer, uint32_t *size)
{
    uint32_t needed = 0;
    for (int i = 0; i < record_count; i++)
        needed += sizeof(PersistentLoginInfo) + records[i].info.LoginOptions.UsernameLength;
    *count = (uint32_t)record_count;
    if (!buffer || *size < needed) {
        *size = needed;
        return needed ? ERROR_INSUFFICIENT_BUFFER : SUCCESS;
    }
    unsigned char *bytes = (unsigned char *)(buffer + record_count);
    for (int i = 0; i < record_count; i++) {
        buffer[i] = records[i].info;
        buffer[i].LoginOptions.Password = 0;
        buffer[i].LoginOptions.Username = records[i].info.LoginOptions.UsernameLength ? bytes : 0;
        memcpy(bytes, records[i].username, records[i].info.LoginOptions.UsernameLength);
        bytes += records[i].info.LoginOptions.UsernameLength;
    }
    *size = needed;
    return SUCCESS;
}

/* An empty portal address removes every record of the target for that initiator. */
EXPORT uint32_t RemoveIScsiPersistentTargetW(const char16_t *initiator, uint32_t initiatorPort,
    const char16_t *targetName, TargetPortal *portal)
{
    int removed = 0;
    for (int i = record_count - 1; i >= 0; i--) {
        PersistentLoginInfo *r = &records[i].info;
        if (same(r->TargetName, targetName) && same(r->InitiatorInstance, initiator)
            && (initiatorPort == ANY_INITIATOR_PORT || r->InitiatorPortNumber == ANY_INITIATOR_PORT
                || r->InitiatorPortNumber == initiatorPort)
            && (!portal->Address[0]
                || (same(r->TargetPortal.Address, portal->Address) && r->TargetPortal.Socket == portal->Socket))) {
            records[i] = records[--record_count];
            removed++;
        }
    }
    return removed ? SUCCESS : ERROR_NOT_FOUND;
}

EXPORT uint32_t ReportIScsiInitiatorListW(uint32_t *size, char16_t *buffer)
{
    const char16_t *names[] = { INITIATOR };
    return report_multi_sz(names, 1, size, buffer);
}

/* kernel32: the program asks for code page 0 (ANSI); the stand-in's ANSI is UTF-8. */
EXPORT int WideCharToMultiByte(uint32_t codePage, uint32_t flags, const char16_t *text, int count, char *out,
    int capacity, void *defaultChar, void *usedDefault)
{
    int needed = to_utf8(text, count, 0, 0);
    if (!out || capacity == 0) return needed;
    if (capacity < needed) {
        errno = (int)ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    return to_utf8(text, count, out, capacity);
}

/* advapi32: one service, MSiSCSI; both handles point at static markers. */
static int manager_marker, service_marker;

EXPORT void *OpenSCManagerW(const char16_t *machine, const char16_t *database, uint32_t access)
{
    return &manager_marker;
}

EXPORT void *OpenServiceW(void *manager, const char16_t *name, uint32_t access)
{
    if (manager == &manager_marker && same(name, u"MSiSCSI")) return &service_marker;
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return 0;
}

EXPORT int QueryServiceStatus(void *service, ServiceStatus *status)
{
    memset(status, 0, sizeof *status);
    status->ServiceType = 0x20; /* SERVICE_WIN32_SHARE_PROCESS */
    status->CurrentState = service_running ? 4 : 1;
    return 1;
}

EXPORT int StartServiceW(void *service, uint32_t argumentCount, const char16_t **arguments)
{
    if (service_running) {
        errno = ERROR_SERVICE_ALREADY_RUNNING;
        return 0;
    }
    service_running = 1;
    return 1;
}

EXPORT int ChangeServiceConfigW(void *service, uint32_t serviceType, uint32_t startType, uint32_t errorControl,
    const char16_t *binaryPath, const char16_t *loadOrderGroup, uint32_t *tagId, const char16_t *dependencies,
    const char16_t *startName, const char16_t *password, const char16_t *displayName)
{
    if (startType != 0xFFFFFFFFu) service_start_type = startType;
    return 1;
}

EXPORT int CloseServiceHandle(void *handle)
{
    return 1;
}
