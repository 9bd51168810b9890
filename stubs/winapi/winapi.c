/*
 * Stand-in for the Windows account API (netapi32.dll, advapi32.dll and kernel32.dll), which this
 * machine does not have: the functions that SDKNTAccountHelper declares, with their Windows
 * signatures and error codes, working on a plain text account database. The file is named by the
 * environment variable SECURITY_ACCOUNTS_DB and is read at each call and written back on each
 * change, under a lock, so that separate processes agree. This computer is the machine itself (its
 * host name). Each line of the database is a record of fields separated by tabs:
 *   domain   NETBIOS DNS DC SID-PREFIX MIN-PASSWORD-LENGTH LOCKOUT-THRESHOLD
 *   computer SID-PREFIX MIN-PASSWORD-LENGTH LOCKOUT-THRESHOLD
 *   account  DOMAIN(NetBIOS, or "." for this computer) USER PASSWORD FLAGS RID PASSWORD-EXPIRED
 *            BAD-PASSWORD-COUNT FULL-NAME RIGHTS(comma separated)
 * Strings in parameters are UTF-16; strings in structures are UTF-8 char*, as Mono marshals
 * LPTStr fields on Linux. Built three times by the build, as libnetapi32.so, libadvapi32.so and
 * libkernel32.so.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;

#define UF_LOCKOUT 0x10
#define UF_ACCOUNTDISABLE 0x02
#define TIMEQ_FOREVER 0xFFFFFFFFu
#define DS_RETURN_DNS_NAME 0x40000000u

#define ERROR_BAD_NETPATH 53
#define ERROR_INVALID_PASSWORD 86
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_LOGON_FAILURE 1326
#define ERROR_ACCOUNT_DISABLED 1331
#define ERROR_NONE_MAPPED 1332
#define ERROR_NO_SUCH_DOMAIN 1355
#define ERROR_ACCOUNT_LOCKED_OUT 1909
#define NERR_UserNotFound 2221
#define NERR_PasswordTooShort 2245
#define NERR_DCNotFound 2453
#define STATUS_INVALID_HANDLE 0xC0000008u
#define STATUS_NONE_MAPPED 0xC0000073u

typedef struct { char *name, *password; DWORD password_age, priv; char *home_dir, *comment; DWORD flags; char *script_path; } USER_INFO_1;
typedef struct {
    char *name, *password; DWORD password_age, priv; char *home_dir, *comment; DWORD flags; char *script_path;
    DWORD auth_flags; char *full_name, *usr_comment, *parms, *workstations;
    DWORD last_logon, last_logoff, acct_expires, max_storage, units_per_week; void *logon_hours;
    DWORD bad_pw_count, num_logons; char *logon_server; DWORD country_code, code_page, user_id, primary_group_id;
    char *profile, *home_dir_drive; DWORD password_expired;
} USER_INFO_3;
typedef struct { char *name, *full_name, *comment; DWORD flags, user_id; } USER_INFO_20;
typedef struct { char *password; } USER_INFO_1003;
typedef struct { DWORD flags; } USER_INFO_1008;
typedef struct { DWORD platform_id; char *name; } SERVER_INFO_100;
typedef struct { DWORD min_passwd_len, max_passwd_age, min_passwd_age, force_logoff, password_hist_len; } USER_MODALS_INFO_0;
typedef struct {
    char *dc_name, *dc_address; DWORD dc_address_type; unsigned char domain_guid[16];
    char *domain_name, *dns_forest_name; DWORD flags; char *dc_site_name, *client_site_name;
} DOMAIN_CONTROLLER_INFO;
typedef struct { uint16_t length, maximum_length; WCHAR *buffer; } LSA_UNICODE_STRING;

#define FIELD 256
typedef struct { char netbios[FIELD], dns[FIELD], dc[FIELD], sid[FIELD]; int min_length, threshold; } domain_t;
typedef struct {
    char domain[FIELD], name[FIELD], password[FIELD];
    DWORD flags, rid; int expired, bad; char full_name[FIELD], rights[1024];
} account_t;

#define MAX_DOMAINS 32
#define MAX_ACCOUNTS 512
static domain_t domains[MAX_DOMAINS + 1]; /* domains[0] is this computer */
static int domain_count;
static account_t accounts[MAX_ACCOUNTS];
static int account_count;
static FILE *db;
static pthread_mutex_t db_mutex = PTHREAD_MUTEX_INITIALIZER;
static int policy_handle;

/* Splits line at tabs into at most max fields; returns their number. */
static int split(char *line, char **fields, int max)
{
    int n = 0;
    line[strcspn(line, "\r\n")] = 0;
    while (n < max) {
        fields[n++] = line;
        char *tab = strchr(line, '\t');
        if (!tab)
            break;
        *tab = 0;
        line = tab + 1;
    }
    return n;
}

static void copy(char *to, const char *from)
{
    snprintf(to, FIELD, "%s", from ? from : "");
}

/* Opens and locks the database (against other threads and processes), and reads it; this computer
   is always there. */
static void db_load(void)
{
    char line[4096], *f[10];
    pthread_mutex_lock(&db_mutex);
    memset(domains, 0, sizeof domains);
    gethostname(domains[0].netbios, FIELD - 1);
    domain_count = 1;
    account_count = 0;
    const char *path = getenv("SECURITY_ACCOUNTS_DB");
    db = path ? fopen(path, "r+") : NULL;
    if (!db)
        return;
    flock(fileno(db), LOCK_EX);
    while (fgets(line, sizeof line, db)) {
        int n = split(line, f, 10);
        if (!strcmp(f[0], "computer") && n >= 4) {
            copy(domains[0].sid, f[1]);
            domains[0].min_length = atoi(f[2]);
            domains[0].threshold = atoi(f[3]);
        } else if (!strcmp(f[0], "domain") && n >= 7 && domain_count <= MAX_DOMAINS) {
            domain_t *d = &domains[domain_count++];
            copy(d->netbios, f[1]);
            copy(d->dns, f[2]);
            copy(d->dc, f[3]);
            copy(d->sid, f[4]);
            d->min_length = atoi(f[5]);
            d->threshold = atoi(f[6]);
        } else if (!strcmp(f[0], "account") && n >= 9 && account_count < MAX_ACCOUNTS) {
            account_t *a = &accounts[account_count++];
            copy(a->domain, f[1]);
            copy(a->name, f[2]);
            copy(a->password, f[3]);
            a->flags = strtoul(f[4], NULL, 0);
            a->rid = strtoul(f[5], NULL, 0);
            a->expired = atoi(f[6]);
            a->bad = atoi(f[7]);
            copy(a->full_name, f[8]);
            snprintf(a->rights, sizeof a->rights, "%s", n > 9 ? f[9] : "");
        }
    }
}

/* Writes the database back when it changed, then unlocks and closes it. */
static void db_close(int changed)
{
    if (!db) {
        pthread_mutex_unlock(&db_mutex);
        return;
    }
    if (changed) {
        rewind(db);
        fprintf(db, "computer\t%s\t%d\t%d\n", domains[0].sid, domains[0].min_length, domains[0].threshold);
        for (int i = 1; i < domain_count; i++) {
            domain_t *d = &domains[i];
            fprintf(db, "domain\t%s\t%s\t%s\t%s\t%d\t%d\n", d->netbios, d->dns, d->dc, d->sid, d->min_length, d->threshold);
        }
        for (int i = 0; i < account_count; i++) {
            account_t *a = &accounts[i];
            fprintf(db, "account\t%s\t%s\t%s\t0x%x\t%u\t%d\t%d\t%s\t%s\n", a->domain, a->name, a->password, a->flags, a->rid,
                    a->expired, a->bad, a->full_name, a->rights);
        }
        fflush(db);
        if (ftruncate(fileno(db), ftell(db)) != 0)
            perror("SECURITY_ACCOUNTS_DB");
    }
    fclose(db);
    db = NULL;
    pthread_mutex_unlock(&db_mutex);
}

/* UTF-16 to UTF-8 (the Basic Multilingual Plane), into a buffer of FIELD bytes. */
static char *narrow(const WCHAR *s, size_t count, char *to)
{
    size_t n = 0;
    for (size_t i = 0; s && i < count && s[i] && n + 4 < FIELD; i++) {
        WCHAR c = s[i];
        if (c < 0x80) {
            to[n++] = c;
        } else if (c < 0x800) {
            to[n++] = 0xC0 | c >> 6;
            to[n++] = 0x80 | (c & 0x3F);
        } else {
            to[n++] = 0xE0 | c >> 12;
            to[n++] = 0x80 | (c >> 6 & 0x3F);
            to[n++] = 0x80 | (c & 0x3F);
        }
    }
    to[n] = 0;
    return s ? to : NULL;
}

/* UTF-8 to UTF-16, into a new buffer that the caller frees. */
static WCHAR *widen(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    WCHAR *to = malloc((strlen(s) + 1) * sizeof(WCHAR)), *t = to;
    while (*p) {
        if (*p < 0x80) {
            *t++ = *p++;
        } else if (*p < 0xE0) {
            *t++ = (p[0] & 0x1F) << 6 | (p[1] & 0x3F);
            p += 2;
        } else {
            *t++ = (p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F);
            p += 3;
        }
    }
    *t = 0;
    return to;
}

static const char *unc(const char *name)
{
    return name[0] == '\\' && name[1] == '\\' ? name + 2 : name;
}

/* The domain or computer that a name stands for: NULL, "" or "." for this computer, or a name of
   this computer, or a domain's NetBIOS or DNS name, or its domain controller's, with or without "\\". */
static domain_t *find_domain(const char *name)
{
    if (!name || !*name || !strcmp(name, "."))
        return &domains[0];
    name = unc(name);
    for (int i = 0; i < domain_count; i++) {
        domain_t *d = &domains[i];
        if (!strcasecmp(name, d->netbios) || (*d->dns && !strcasecmp(name, d->dns)) || (*d->dc && !strcasecmp(name, d->dc)))
            return d;
    }
    return NULL;
}

static account_t *find_account(domain_t *d, const char *name)
{
    if (!d || !name)
        return NULL;
    const char *domain = d == &domains[0] ? "." : d->netbios;
    for (int i = 0; i < account_count; i++)
        if (!strcasecmp(accounts[i].domain, domain) && !strcasecmp(accounts[i].name, name))
            return &accounts[i];
    return NULL;
}

/* Sub-authorities of the account's SID (S-1-5-21-...-RID), after its identifier authority. */
static int account_sid(account_t *a, uint32_t *sub, uint64_t *authority)
{
    domain_t *d = find_domain(a->domain);
    char prefix[FIELD];
    int n = 0;
    if (!d || strncmp(d->sid, "S-1-", 4))
        return 0;
    copy(prefix, d->sid + 4);
    *authority = strtoull(strtok(prefix, "-"), NULL, 10);
    for (char *part = strtok(NULL, "-"); part && n < 14; part = strtok(NULL, "-"))
        sub[n++] = strtoul(part, NULL, 10);
    sub[n++] = a->rid;
    return n;
}

/* The account whose binary SID this is. */
static account_t *find_by_sid(const unsigned char *sid)
{
    uint32_t sub[15];
    uint64_t authority;
    for (int i = 0; sid && sid[0] == 1 && i < account_count; i++) {
        int n = account_sid(&accounts[i], sub, &authority);
        uint64_t sid_authority = 0;
        for (int b = 2; b < 8; b++)
            sid_authority = sid_authority << 8 | sid[b];
        if (n && n == sid[1] && authority == sid_authority && !memcmp(sid + 8, sub, n * 4))
            return &accounts[i];
    }
    return NULL;
}

/* The account that a call names by server or domain and user name; sets the NetAPI status. */
static account_t *net_account(const WCHAR *server, const WCHAR *user, DWORD *status)
{
    char name[FIELD], who[FIELD];
    domain_t *d = find_domain(narrow(server, FIELD, name));
    account_t *a = d ? find_account(d, narrow(user, FIELD, who)) : NULL;
    *status = !d ? ERROR_BAD_NETPATH : !a ? NERR_UserNotFound : 0;
    return a;
}

DWORD NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}

DWORD NetServerGetInfo(const WCHAR *servername, DWORD level, void **bufptr)
{
    char name[FIELD];
    db_load();
    domain_t *d = find_domain(narrow(servername, FIELD, name));
    const char *server = d == &domains[0] ? d->netbios : d && !strcasecmp(unc(name), d->dc) ? d->dc : NULL;
    DWORD status = level != 100 ? ERROR_INVALID_LEVEL : !server ? ERROR_BAD_NETPATH : 0;
    if (!status) {
        SERVER_INFO_100 *info = calloc(1, sizeof *info + FIELD);
        info->platform_id = 500;
        info->name = strcpy((char *)(info + 1), server);
        *bufptr = info;
    }
    db_close(0);
    return status;
}

DWORD NetGetDCName(const WCHAR *servername, const WCHAR *domainname, void **bufptr)
{
    char name[FIELD], dc[FIELD + 2];
    db_load();
    domain_t *d = find_domain(narrow(domainname, FIELD, name));
    DWORD status = !domainname || !d || d == &domains[0] || !*d->dc ? NERR_DCNotFound : 0;
    if (!status) {
        snprintf(dc, sizeof dc, "\\\\%s", d->dc);
        *bufptr = widen(dc);
    }
    db_close(0);
    return status;
}

int DsGetDcName(const WCHAR *computername, const WCHAR *domainname, void *guid, const WCHAR *sitename, DWORD flags, void **info)
{
    char name[FIELD];
    db_load();
    domain_t *d = find_domain(narrow(domainname, FIELD, name));
    int status = !domainname || !d ? ERROR_NO_SUCH_DOMAIN : 0;
    if (!status) {
        DOMAIN_CONTROLLER_INFO *i = calloc(1, sizeof *i + 4 * FIELD);
        char *strings = (char *)(i + 1);
        const char *dc = d == &domains[0] ? d->netbios : d->dc;
        sprintf(strings, "\\\\%s", dc);
        i->dc_name = i->dc_address = strings;
        i->dc_address_type = 2; /* DS_NETBIOS_ADDRESS */
        i->domain_name = strcpy(strings + FIELD, (flags & DS_RETURN_DNS_NAME) && *d->dns ? d->dns : d->netbios);
        i->dns_forest_name = strcpy(strings + 2 * FIELD, *d->dns ? d->dns : d->netbios);
        i->flags = 1; /* DS_PDC_FLAG */
        i->dc_site_name = i->client_site_name = strcpy(strings + 3 * FIELD, "Default-First-Site-Name");
        *info = i;
    }
    db_close(0);
    return status;
}

DWORD NetUserGetInfo(const WCHAR *servername, const WCHAR *username, DWORD level, void **bufptr)
{
    DWORD status;
    db_load();
    account_t *a = net_account(servername, username, &status);
    if (!status && level == 1) {
        USER_INFO_1 *u = calloc(1, sizeof *u + FIELD);
        u->name = strcpy((char *)(u + 1), a->name);
        u->priv = 1; /* USER_PRIV_USER */
        u->home_dir = u->comment = u->script_path = u->name + strlen(u->name);
        u->flags = a->flags;
        *bufptr = u;
    } else if (!status && level == 3) {
        USER_INFO_3 *u = calloc(1, sizeof *u + 2 * FIELD);
        u->name = strcpy((char *)(u + 1), a->name);
        u->full_name = strcpy((char *)(u + 1) + FIELD, a->full_name);
        u->priv = 1;
        u->home_dir = u->comment = u->script_path = u->usr_comment = u->parms = u->workstations = u->logon_server =
            u->profile = u->home_dir_drive = u->name + strlen(u->name);
        u->flags = a->flags;
        u->acct_expires = u->max_storage = TIMEQ_FOREVER;
        u->units_per_week = 168;
        u->bad_pw_count = a->bad;
        u->user_id = a->rid;
        u->primary_group_id = 513; /* Domain Users */
        u->password_expired = a->expired;
        *bufptr = u;
    } else if (!status && level == 20) {
        USER_INFO_20 *u = calloc(1, sizeof *u + sizeof(void *) + 2 * FIELD);
        u->name = strcpy((char *)(u + 1) + sizeof(void *), a->name);
        u->full_name = strcpy(u->name + FIELD, a->full_name);
        u->comment = u->name + strlen(u->name);
        u->flags = a->flags;
        u->user_id = a->rid;
        *bufptr = u;
    } else if (!status) {
        status = ERROR_INVALID_LEVEL;
    }
    db_close(0);
    return status;
}

DWORD NetUserSetInfo(const WCHAR *servername, const WCHAR *username, DWORD level, const void *buf, DWORD *parm_err)
{
    DWORD status;
    db_load();
    account_t *a = net_account(servername, username, &status);
    if (!status && level == 3) {
        const USER_INFO_3 *u = buf;
        a->expired = u->password_expired != 0;
        a->flags = u->flags;
    } else if (!status && level == 1003) {
        const char *password = ((const USER_INFO_1003 *)buf)->password;
        if ((int)strlen(password) < find_domain(a->domain)->min_length)
            status = NERR_PasswordTooShort;
        else
            copy(a->password, password);
    } else if (!status && level == 1008) {
        a->flags = ((const USER_INFO_1008 *)buf)->flags;
        if (!(a->flags & UF_LOCKOUT))
            a->bad = 0;
    } else if (!status) {
        status = ERROR_INVALID_LEVEL;
    }
    if (parm_err)
        *parm_err = 0;
    db_close(!status);
    return status;
}

DWORD NetUserChangePassword(const WCHAR *domainname, const WCHAR *username, const WCHAR *oldpassword, const WCHAR *newpassword)
{
    DWORD status;
    char old_password[FIELD], new_password[FIELD];
    db_load();
    account_t *a = net_account(domainname, username, &status);
    narrow(oldpassword, FIELD, old_password);
    narrow(newpassword, FIELD, new_password);
    if (!status && strcmp(a->password, old_password))
        status = ERROR_INVALID_PASSWORD;
    else if (!status && (int)strlen(new_password) < find_domain(a->domain)->min_length)
        status = NERR_PasswordTooShort;
    if (!status) {
        copy(a->password, new_password);
        a->expired = 0;
    }
    db_close(!status);
    return status;
}

DWORD NetUserModalsGet(const WCHAR *servername, DWORD level, void **bufptr)
{
    char name[FIELD];
    db_load();
    domain_t *d = find_domain(narrow(servername, FIELD, name));
    DWORD status = !d ? ERROR_BAD_NETPATH : level != 0 ? ERROR_INVALID_LEVEL : 0;
    if (!status) {
        USER_MODALS_INFO_0 *m = calloc(1, sizeof *m);
        m->min_passwd_len = d->min_length;
        m->max_passwd_age = m->force_logoff = TIMEQ_FOREVER;
        *bufptr = m;
    }
    db_close(0);
    return status;
}

int LogonUser(const WCHAR *username, const WCHAR *domain, const WCHAR *password, DWORD logon_type, DWORD logon_provider, void **token)
{
    char name[FIELD], who[FIELD], secret[FIELD];
    int error = 0;
    db_load();
    domain_t *d = find_domain(narrow(domain, FIELD, name));
    account_t *a = d ? find_account(d, narrow(username, FIELD, who)) : NULL;
    narrow(password, FIELD, secret);
    if (!a)
        error = ERROR_LOGON_FAILURE;
    else if (a->flags & UF_ACCOUNTDISABLE)
        error = ERROR_ACCOUNT_DISABLED;
    else if (a->flags & UF_LOCKOUT)
        error = ERROR_ACCOUNT_LOCKED_OUT;
    else if (strcmp(a->password, secret)) {
        error = ERROR_LOGON_FAILURE;
        if (++a->bad >= d->threshold && d->threshold > 0)
            a->flags |= UF_LOCKOUT;
    }
    int changed = a && (error == ERROR_LOGON_FAILURE || a->bad);
    if (!error) {
        a->bad = 0;
        *token = (void *)(intptr_t)a->rid;
    }
    db_close(changed);
    errno = error;
    return !error;
}

int CloseHandle(void *handle)
{
    return 1;
}

int LookupAccountName(const WCHAR *systemname, const WCHAR *accountname, unsigned char *sid, DWORD *sid_size,
                      WCHAR *domain_name, DWORD *domain_size, int *use)
{
    char name[FIELD];
    uint32_t sub[15];
    uint64_t authority;
    account_t *a = NULL;
    db_load();
    narrow(accountname, FIELD, name);
    char *user = strchr(name, '\\');
    if (user) {
        *user++ = 0;
        a = find_domain(name) ? find_account(find_domain(name), user) : NULL;
    } else {
        for (int i = 0; !a && i < domain_count; i++)
            a = find_account(&domains[i], name);
    }
    int n = a ? account_sid(a, sub, &authority) : 0;
    int error = !n ? ERROR_NONE_MAPPED : 0;
    if (!error) {
        domain_t *d = find_domain(a->domain);
        DWORD need_sid = 8 + 4 * n, need_domain = strlen(d->netbios) + 1;
        if (!sid || *sid_size < need_sid || !domain_name || *domain_size < need_domain) {
            error = ERROR_INSUFFICIENT_BUFFER;
        } else {
            WCHAR *w = widen(d->netbios);
            memcpy(domain_name, w, need_domain * sizeof(WCHAR));
            free(w);
            sid[0] = 1;
            sid[1] = n;
            for (int b = 0; b < 6; b++)
                sid[2 + b] = authority >> (8 * (5 - b));
            memcpy(sid + 8, sub, n * 4);
            *use = 1; /* SidTypeUser */
        }
        *sid_size = need_sid;
        *domain_size = need_domain;
    }
    db_close(0);
    errno = error;
    return !error;
}

int ConvertSidToStringSid(const unsigned char *sid, WCHAR **string_sid)
{
    char text[FIELD];
    uint32_t sub[15];
    uint64_t authority;
    db_load();
    account_t *a = find_by_sid(sid);
    if (a) {
        int n = account_sid(a, sub, &authority), length = snprintf(text, FIELD, "S-1-%llu", (unsigned long long)authority);
        for (int i = 0; i < n; i++)
            length += snprintf(text + length, FIELD - length, "-%u", sub[i]);
        *string_sid = widen(text);
    }
    db_close(0);
    errno = a ? 0 : ERROR_NONE_MAPPED;
    return a != NULL;
}

DWORD LsaOpenPolicy(LSA_UNICODE_STRING *systemname, void *attributes, DWORD access, void **handle)
{
    *handle = &policy_handle;
    return 0;
}

DWORD LsaAddAccountRights(void *handle, const unsigned char *sid, const LSA_UNICODE_STRING *rights, DWORD count)
{
    char right[FIELD];
    if (handle != &policy_handle)
        return STATUS_INVALID_HANDLE;
    db_load();
    account_t *a = find_by_sid(sid);
    for (DWORD i = 0; a && i < count; i++) {
        narrow(rights[i].buffer, rights[i].length / 2, right);
        size_t length = strlen(a->rights);
        char listed[sizeof a->rights + 2];
        snprintf(listed, sizeof listed, ",%s,", a->rights);
        char wanted[FIELD + 2];
        snprintf(wanted, sizeof wanted, ",%s,", right);
        if (!strstr(listed, wanted))
            snprintf(a->rights + length, sizeof a->rights - length, "%s%s", length ? "," : "", right);
    }
    db_close(a != NULL);
    return a ? 0 : STATUS_NONE_MAPPED;
}

DWORD LsaClose(void *handle)
{
    return handle == &policy_handle ? 0 : STATUS_INVALID_HANDLE;
}

DWORD LsaNtStatusToWinError(DWORD status)
{
    switch (status) {
    case 0:
        return 0;
    case STATUS_INVALID_HANDLE:
        return 6; /* ERROR_INVALID_HANDLE */
    case STATUS_NONE_MAPPED:
        return ERROR_NONE_MAPPED;
    default:
        return 317; /* ERROR_MR_MID_NOT_FOUND */
    }
}

void *FreeSid(void *sid)
{
    free(sid);
    return NULL;
}
