/*
 * STAND-IN, not the real responder: an in-process replacement for the DNS-SD client library and
 * for Winsock's select/__WSAFDIsSet, so that the library runs and is tested on Linux under Mono
 * (the dllmap beside the library points its imports here).
 *
 * "The LAN" is one table: the host records and services that any DNSServiceRef of this process
 * has registered. Each ref owns a pipe that turns readable while a reply waits;
 * DNSServiceProcessResult hands the next reply to the ref's callback. Registration replies come
 * after a quarter second, as a responder's do while it probes.
 */
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define NO_ERROR 0
#define BAD_PARAM (-65540)
#define BAD_REFERENCE (-65541)
#define NAME_CONFLICT (-65548)
#define FLAG_MORE_COMING 0x1
#define FLAG_ADD 0x2
#define FLAG_UNIQUE 0x20
#define PROBE_MS 250

typedef struct _DNSServiceRef_t *DNSServiceRef;
typedef struct _DNSRecordRef_t *DNSRecordRef;

typedef void (*RegisterRecordReply)(DNSServiceRef, DNSRecordRef, uint32_t, int32_t, void *);
typedef void (*RegisterReply)(DNSServiceRef, uint32_t, int32_t, const char *, const char *, const char *, void *);
typedef void (*BrowseReply)(DNSServiceRef, uint32_t, uint32_t, int32_t, const char *, const char *, const char *, void *);
typedef void (*ResolveReply)(DNSServiceRef, uint32_t, uint32_t, int32_t, const char *, const char *, uint16_t, uint16_t,
                             const unsigned char *, void *);
typedef void (*QueryRecordReply)(DNSServiceRef, uint32_t, uint32_t, int32_t, const char *, uint16_t, uint16_t, uint16_t,
                                 const void *, uint32_t, void *);

enum kind { CONNECTION, REGISTER, BROWSE, RESOLVE, QUERY };

struct _DNSRecordRef_t {
    struct _DNSRecordRef_t *next;
    char name[256];
    uint16_t rrtype, rdlen;
    unsigned char rdata[16];
};

typedef struct reply {
    struct reply *next;
    int ready;
    void *callback, *context;
    DNSRecordRef record;
    uint32_t flags, ifindex;
    int32_t err;
    char name[256], regtype[256], domain[256], host[256];
    uint16_t port, len;
    unsigned char data[1024];
} reply;

struct _DNSServiceRef_t {
    struct _DNSServiceRef_t *next;
    enum kind kind;
    int pipe[2];
    void *callback, *context;
    reply *replies;
    /* REGISTER: the service (registered once it holds its name); BROWSE: the type watched */
    int registered;
    uint32_t ifindex;
    char name[256], regtype[256], domain[256], host[256];
    uint16_t port, txtlen;
    unsigned char txt[1024];
    /* CONNECTION: the host records it holds */
    DNSRecordRef records;
};

static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static DNSServiceRef s_refs;

static DNSServiceRef new_ref(enum kind kind, void *callback, void *context)
{
    DNSServiceRef ref = calloc(1, sizeof *ref);
    if (pipe(ref->pipe) != 0) {
        free(ref);
        return NULL;
    }
    ref->kind = kind;
    ref->callback = callback;
    ref->context = context;
    ref->next = s_refs;
    s_refs = ref;
    return ref;
}

static void copy(char *to, const char *from)
{
    snprintf(to, 256, "%s", from ? from : "");
}

static reply *new_reply(DNSServiceRef ref, uint32_t flags, int32_t err)
{
    reply *r = calloc(1, sizeof *r);
    r->callback = ref->callback;
    r->context = ref->context;
    r->flags = flags;
    r->err = err;
    r->ifindex = ref->ifindex;
    reply **tail = &ref->replies;
    while (*tail)
        tail = &(*tail)->next;
    *tail = r;
    return r;
}

static void make_ready(DNSServiceRef ref, reply *r)
{
    char byte = 0;
    r->ready = 1;
    if (write(ref->pipe[1], &byte, 1) != 1)
        r->ready = 0;
}

struct delayed { DNSServiceRef ref; reply *r; };

static void *probe_then_reply(void *arg)
{
    struct delayed d = *(struct delayed *)arg;
    free(arg);
    usleep(PROBE_MS * 1000);
    pthread_mutex_lock(&s_lock);
    /* the ref may have been deallocated meanwhile: answer only a ref and reply still queued */
    for (DNSServiceRef ref = s_refs; ref; ref = ref->next)
        for (reply *r = ref->replies; ref == d.ref && r; r = r->next)
            if (r == d.r)
                make_ready(ref, r);
    pthread_mutex_unlock(&s_lock);
    return NULL;
}

static void reply_after_probe(DNSServiceRef ref, reply *r)
{
    pthread_t thread;
    struct delayed *d = malloc(sizeof *d);
    d->ref = ref;
    d->r = r;
    if (pthread_create(&thread, NULL, probe_then_reply, d) == 0)
        pthread_detach(thread);
}

/* names and types compare without case and without a trailing dot */
static int type_equal(const char *a, const char *b)
{
    size_t la = strlen(a), lb = strlen(b);
    la -= la && a[la - 1] == '.';
    lb -= lb && b[lb - 1] == '.';
    return la == lb && strncasecmp(a, b, la) == 0;
}

static int same_interface(uint32_t a, uint32_t b)
{
    return a == 0 || b == 0 || a == b;
}

/* tells a browser of the service's type that the service came or went */
static void tell_browser(DNSServiceRef browser, DNSServiceRef service, int added)
{
    if (browser->kind != BROWSE || !type_equal(browser->regtype, service->regtype)
        || !same_interface(browser->ifindex, service->ifindex))
        return;
    reply *r = new_reply(browser, added ? FLAG_ADD : 0, NO_ERROR);
    r->ifindex = service->ifindex;
    copy(r->name, service->name);
    copy(r->regtype, service->regtype);
    copy(r->domain, service->domain);
    make_ready(browser, r);
}

static void tell_browsers(DNSServiceRef service, int added)
{
    for (DNSServiceRef ref = s_refs; ref; ref = ref->next)
        tell_browser(ref, service, added);
}

/* <instance>.<type>.<domain>, the instance's dots and blanks escaped as DNS-SD does */
static void full_name(char *out, const char *name, const char *regtype, const char *domain)
{
    char *o = out;
    for (const unsigned char *c = (const unsigned char *)name; *c && o < out + 200; c++) {
        if (*c == '.' || *c == '\\') {
            *o++ = '\\';
            *o++ = (char)*c;
        } else if (*c <= ' ') {
            o += sprintf(o, "\\%03d", *c);
        } else {
            *o++ = (char)*c;
        }
    }
    snprintf(o, 256 - (o - out), ".%s.%s", regtype, domain);
}

int DNSServiceRefSockFD(DNSServiceRef ref)
{
    return ref ? ref->pipe[0] : -1;
}

int32_t DNSServiceProcessResult(DNSServiceRef ref)
{
    char byte;
    ssize_t n;
    if (!ref)
        return BAD_PARAM;
    while ((n = read(ref->pipe[0], &byte, 1)) < 0 && errno == EINTR)
        ;
    if (n != 1)
        return BAD_REFERENCE;
    pthread_mutex_lock(&s_lock);
    reply **at = &ref->replies, *r;
    while (*at && !(*at)->ready)
        at = &(*at)->next;
    r = *at;
    if (r) {
        *at = r->next;
        for (reply *rest = r->next; rest; rest = rest->next)
            if (rest->ready)
                r->flags |= FLAG_MORE_COMING;
    }
    pthread_mutex_unlock(&s_lock);
    if (!r)
        return NO_ERROR;
    switch (ref->kind) {
    case CONNECTION:
        ((RegisterRecordReply)r->callback)(ref, r->record, r->flags, r->err, r->context);
        break;
    case REGISTER:
        ((RegisterReply)r->callback)(ref, r->flags, r->err, r->name, r->regtype, r->domain, r->context);
        break;
    case BROWSE:
        ((BrowseReply)r->callback)(ref, r->flags, r->ifindex, r->err, r->name, r->regtype, r->domain, r->context);
        break;
    case RESOLVE:
        ((ResolveReply)r->callback)(ref, r->flags, r->ifindex, r->err, r->name, r->host, r->port, r->len, r->data,
                                    r->context);
        break;
    case QUERY:
        ((QueryRecordReply)r->callback)(ref, r->flags, r->ifindex, r->err, r->name, 1, 1, r->len, r->data, 120,
                                        r->context);
        break;
    }
    free(r);
    return NO_ERROR;
}

void DNSServiceRefDeallocate(DNSServiceRef ref)
{
    if (!ref)
        return;
    pthread_mutex_lock(&s_lock);
    for (DNSServiceRef *at = &s_refs; *at; at = &(*at)->next)
        if (*at == ref) {
            *at = ref->next;
            break;
        }
    if (ref->registered)
        tell_browsers(ref, 0);
    while (ref->replies) {
        reply *r = ref->replies;
        ref->replies = r->next;
        free(r);
    }
    while (ref->records) {
        DNSRecordRef record = ref->records;
        ref->records = record->next;
        free(record);
    }
    pthread_mutex_unlock(&s_lock);
    close(ref->pipe[0]);
    close(ref->pipe[1]);
    free(ref);
}

int32_t DNSServiceCreateConnection(DNSServiceRef *sdRef)
{
    pthread_mutex_lock(&s_lock);
    *sdRef = new_ref(CONNECTION, NULL, NULL);
    pthread_mutex_unlock(&s_lock);
    return *sdRef ? NO_ERROR : BAD_PARAM;
}

int32_t DNSServiceRegisterRecord(DNSServiceRef sdRef, DNSRecordRef *recordRef, uint32_t flags, uint32_t interfaceIndex,
                                 const char *fullname, uint16_t rrtype, uint16_t rrclass, uint16_t rdlen,
                                 const void *rdata, uint32_t ttl, RegisterRecordReply callBack, void *context)
{
    int32_t err = NO_ERROR;
    if (!sdRef || sdRef->kind != CONNECTION)
        return BAD_REFERENCE;
    if (!fullname || !rdata || rdlen > sizeof sdRef->records->rdata)
        return BAD_PARAM;
    pthread_mutex_lock(&s_lock);
    for (DNSServiceRef ref = s_refs; ref; ref = ref->next)
        for (DNSRecordRef held = ref->records; ref != sdRef && held; held = held->next)
            if ((flags & FLAG_UNIQUE) && held->rrtype == rrtype && type_equal(held->name, fullname))
                err = NAME_CONFLICT;
    DNSRecordRef record = NULL;
    if (err == NO_ERROR) {
        record = calloc(1, sizeof *record);
        copy(record->name, fullname);
        record->rrtype = rrtype;
        record->rdlen = rdlen;
        memcpy(record->rdata, rdata, rdlen);
        record->next = sdRef->records;
        sdRef->records = record;
    }
    *recordRef = record;
    sdRef->callback = (void *)callBack;
    sdRef->context = context;
    reply *r = new_reply(sdRef, 0, err);
    r->record = record;
    reply_after_probe(sdRef, r);
    pthread_mutex_unlock(&s_lock);
    return NO_ERROR;
}

int32_t DNSServiceRegister(DNSServiceRef *sdRef, uint32_t flags, uint32_t interfaceIndex, const char *name,
                           const char *regtype, const char *domain, const char *host, uint16_t port, uint16_t txtLen,
                           const void *txtRecord, RegisterReply callBack, void *context)
{
    int32_t err = NO_ERROR;
    if (!name || !*name || !regtype || txtLen > sizeof (*sdRef)->txt)
        return BAD_PARAM;
    pthread_mutex_lock(&s_lock);
    for (DNSServiceRef ref = s_refs; ref; ref = ref->next)
        if (ref->registered && type_equal(ref->regtype, regtype) && strcasecmp(ref->name, name) == 0)
            err = NAME_CONFLICT;
    DNSServiceRef ref = new_ref(REGISTER, (void *)callBack, context);
    ref->ifindex = interfaceIndex;
    copy(ref->name, name);
    copy(ref->regtype, regtype);
    copy(ref->domain, domain && *domain ? domain : "local.");
    copy(ref->host, host);
    ref->port = port;
    ref->txtlen = txtLen;
    memcpy(ref->txt, txtRecord, txtLen);
    if (err == NO_ERROR) {
        ref->registered = 1;
        tell_browsers(ref, 1);
    }
    reply *r = new_reply(ref, FLAG_ADD, err);
    copy(r->name, ref->name);
    copy(r->regtype, ref->regtype);
    copy(r->domain, ref->domain);
    reply_after_probe(ref, r);
    *sdRef = ref;
    pthread_mutex_unlock(&s_lock);
    return NO_ERROR;
}

int32_t DNSServiceBrowse(DNSServiceRef *sdRef, uint32_t flags, uint32_t interfaceIndex, const char *regtype,
                         const char *domain, BrowseReply callBack, void *context)
{
    if (!regtype)
        return BAD_PARAM;
    pthread_mutex_lock(&s_lock);
    DNSServiceRef browser = new_ref(BROWSE, (void *)callBack, context);
    browser->ifindex = interfaceIndex;
    copy(browser->regtype, regtype);
    /* a browser hears first of what is there, then of what comes and goes */
    for (DNSServiceRef ref = s_refs; ref; ref = ref->next)
        if (ref->registered)
            tell_browser(browser, ref, 1);
    *sdRef = browser;
    pthread_mutex_unlock(&s_lock);
    return NO_ERROR;
}

int32_t DNSServiceResolve(DNSServiceRef *sdRef, uint32_t flags, uint32_t interfaceIndex, const char *name,
                          const char *regtype, const char *domain, ResolveReply callBack, void *context)
{
    if (!name || !regtype || !domain)
        return BAD_PARAM;
    pthread_mutex_lock(&s_lock);
    DNSServiceRef resolver = new_ref(RESOLVE, (void *)callBack, context);
    for (DNSServiceRef ref = s_refs; ref; ref = ref->next)
        if (ref->registered && strcasecmp(ref->name, name) == 0 && type_equal(ref->regtype, regtype)
            && type_equal(ref->domain, domain) && same_interface(ref->ifindex, interfaceIndex)) {
            reply *r = new_reply(resolver, 0, NO_ERROR);
            r->ifindex = ref->ifindex;
            full_name(r->name, ref->name, ref->regtype, ref->domain);
            copy(r->host, ref->host);
            r->port = ref->port;
            r->len = ref->txtlen;
            memcpy(r->data, ref->txt, ref->txtlen);
            make_ready(resolver, r);
            break;
        }
    *sdRef = resolver;
    pthread_mutex_unlock(&s_lock);
    return NO_ERROR;
}

int32_t DNSServiceQueryRecord(DNSServiceRef *sdRef, uint32_t flags, uint32_t interfaceIndex, const char *fullname,
                              uint16_t rrtype, uint16_t rrclass, QueryRecordReply callBack, void *context)
{
    if (!fullname)
        return BAD_PARAM;
    pthread_mutex_lock(&s_lock);
    DNSServiceRef query = new_ref(QUERY, (void *)callBack, context);
    query->ifindex = interfaceIndex;
    for (DNSServiceRef ref = s_refs; ref; ref = ref->next)
        for (DNSRecordRef held = ref->records; held; held = held->next)
            if (held->rrtype == rrtype && type_equal(held->name, fullname)) {
                reply *r = new_reply(query, FLAG_ADD, NO_ERROR);
                copy(r->name, held->name);
                r->len = held->rdlen;
                memcpy(r->data, held->rdata, held->rdlen);
                make_ready(query, r);
            }
    *sdRef = query;
    pthread_mutex_unlock(&s_lock);
    return NO_ERROR;
}

/* Winsock's select and __WSAFDIsSet on its fd_set layout (a count, then the sockets), over poll */
typedef struct { unsigned int fd_count; unsigned int fd_array[64]; } ws_fd_set;
typedef struct { int tv_sec; int tv_usec; } ws_timeval;

int ws_select(int nfds, ws_fd_set *readfds, ws_fd_set *writefds, ws_fd_set *exceptfds, const ws_timeval *timeout)
{
    struct pollfd polled[64];
    unsigned int count = readfds ? readfds->fd_count : 0, ready = 0;
    for (unsigned int i = 0; i < count; i++) {
        polled[i].fd = (int)readfds->fd_array[i];
        polled[i].events = POLLIN;
    }
    int rc = poll(polled, count, timeout ? timeout->tv_sec * 1000 + timeout->tv_usec / 1000 : -1);
    if (rc < 0 && errno != EINTR)
        return -1;
    for (unsigned int i = 0; rc > 0 && i < count; i++)
        if (polled[i].revents)
            readfds->fd_array[ready++] = (unsigned int)polled[i].fd;
    if (readfds)
        readfds->fd_count = ready;
    if (writefds)
        writefds->fd_count = 0;
    if (exceptfds)
        exceptfds->fd_count = 0;
    return (int)ready;
}

int ws_fd_isset(unsigned int fd, ws_fd_set *set)
{
    for (unsigned int i = 0; i < set->fd_count; i++)
        if (set->fd_array[i] == fd)
            return 1;
    return 0;
}
