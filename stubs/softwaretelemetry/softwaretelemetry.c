/*
 * Stand-in for the native software telemetry agent library (softwaretelemetry64.dll).
 * The vendor's library can't be had here; this small replacement exports the entry points that
 * the apm SDK imports and does their work: it hands out handles, keeps the calling thread's
 * transaction context, and writes one line for everything the agent receives to the file named
 * by SOFTWARETELEMETRY_LOG (standard error when unset). Built as libsoftwaretelemetry64.so, which
 * Mono loads for DllImport("softwaretelemetry64.dll") when its folder is on LD_LIBRARY_PATH.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define CONTEXT_SIZE 16
#define STUB_VERSION "softwaretelemetry agent stand-in 1.0.0.8118"

typedef uint16_t wchar16;

/* One registered application or module, or a transaction detached from its thread. */
struct entry {
    uint64_t handle;
    char *name;
    char *names;              /* registered events or filter values: ";key=description" each */
    uint8_t context[CONTEXT_SIZE];
    uint32_t application;
    struct entry *next;
};

struct param {
    char *values;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct entry *entries;
static uint64_t lastHandle;
static uint32_t contextCounter;
static FILE *logFile;
static int logOpened;

static __thread int hasContext;
static __thread uint8_t context[CONTEXT_SIZE];
static __thread uint32_t contextApplication;

/* UTF-16 from CharSet.Unicode to a new UTF-8 string. */
static char *utf8(const wchar16 *s)
{
    size_t n = 0, o = 0;
    if (!s)
        return strdup("");
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            out[o++] = (char)c;
        } else if (c < 0x800) {
            out[o++] = (char)(0xC0 | c >> 6);
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12);
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18);
            out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

static void append(char **text, const char *format, ...)
{
    va_list args;
    char piece[512];
    va_start(args, format);
    vsnprintf(piece, sizeof piece, format, args);
    va_end(args);
    size_t old = *text ? strlen(*text) : 0;
    *text = realloc(*text, old + strlen(piece) + 1);
    strcpy(*text + old, piece);
}

static void hex(const uint8_t *bytes, char *out)
{
    for (int i = 0; i < CONTEXT_SIZE; i++)
        sprintf(out + 2 * i, "%02x", bytes[i]);
}

/* Caller holds the lock. */
static FILE *openLog(void)
{
    if (!logOpened) {
        const char *path = getenv("SOFTWARETELEMETRY_LOG");
        logFile = path && *path ? fopen(path, "a") : stderr;
        logOpened = 1;
    }
    return logFile;
}

static struct entry *find(uint64_t handle)
{
    for (struct entry *e = entries; e; e = e->next)
        if (e->handle == handle)
            return e;
    return NULL;
}

/* Writes one line: the thread's context in hex (or "-"), then the text. Caller holds the lock. */
static void line(const char *format, ...)
{
    char ctx[2 * CONTEXT_SIZE + 1] = "-";
    FILE *f = openLog();
    if (!f)
        return;
    if (hasContext)
        hex(context, ctx);
    fprintf(f, "%d %s ", (int)getpid(), ctx);
    va_list args;
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    fflush(f);
}

static struct entry *addEntry(char *name)
{
    struct entry *e = calloc(1, sizeof *e);
    e->handle = ++lastHandle;
    e->name = name;
    e->next = entries;
    entries = e;
    return e;
}

static void removeEntry(uint64_t handle)
{
    for (struct entry **p = &entries; *p; p = &(*p)->next) {
        if ((*p)->handle == handle) {
            struct entry *e = *p;
            *p = e->next;
            free(e->name);
            free(e->names);
            free(e);
            return;
        }
    }
}

static const char *nameOf(uint64_t handle)
{
    struct entry *e = find(handle);
    return e && e->name ? e->name : "?";
}

/* The description registered under key for handle, or "". */
static const char *described(uint64_t handle, const char *key, char *out, size_t size)
{
    struct entry *e = find(handle);
    char needle[160];
    snprintf(needle, sizeof needle, ";%s=", key);
    const char *p = e && e->names ? strstr(e->names, needle) : NULL;
    out[0] = 0;
    if (p) {
        p += strlen(needle);
        snprintf(out, size, "%.*s", (int)strcspn(p, ";"), p);
    }
    return out;
}

/* ---- applications ---- */

uint32_t APMCSRegisterApplication(const wchar16 *applName, const wchar16 *applId, const wchar16 *applTier,
                                  const wchar16 *applTierId, void (*enumAppFilterValues)(void))
{
    char *id = utf8(applId), *tier = utf8(applTier), *tierId = utf8(applTierId);
    (void)enumAppFilterValues;
    pthread_mutex_lock(&lock);
    struct entry *e = addEntry(utf8(applName));
    line("register-application handle=%llu name=\"%s\" id=\"%s\" tier=\"%s\" tierid=\"%s\"",
         (unsigned long long)e->handle, e->name, id, tier, tierId);
    uint32_t handle = (uint32_t)e->handle;
    pthread_mutex_unlock(&lock);
    free(id);
    free(tier);
    free(tierId);
    return handle;
}

void APMUnregisterApplication(uint32_t application)
{
    pthread_mutex_lock(&lock);
    line("unregister-application handle=%u name=\"%s\"", application, nameOf(application));
    removeEntry(application);
    pthread_mutex_unlock(&lock);
}

uint32_t APMGetCurrentApplication(void)
{
    return hasContext ? contextApplication : 0;
}

void APMCSRegisterFilterValue(uint32_t application, const wchar16 *filterValue, const wchar16 *filterDescription)
{
    char *value = utf8(filterValue), *description = utf8(filterDescription);
    pthread_mutex_lock(&lock);
    struct entry *e = find(application);
    if (e)
        append(&e->names, ";%s=%s", value, description);
    line("filter-value application=\"%s\" value=\"%s\" description=\"%s\"", nameOf(application), value, description);
    pthread_mutex_unlock(&lock);
    free(value);
    free(description);
}

/* ---- the thread's context ---- */

void APMCSCreateContext(uint32_t application, const wchar16 *filterValue)
{
    struct timespec now;
    char *value = utf8(filterValue), description[128];
    clock_gettime(CLOCK_REALTIME, &now);
    pthread_mutex_lock(&lock);
    uint32_t pid = (uint32_t)getpid(), counter = ++contextCounter;
    uint64_t nanoseconds = (uint64_t)now.tv_sec * 1000000000u + (uint64_t)now.tv_nsec;
    memcpy(context, &nanoseconds, 8);
    memcpy(context + 8, &pid, 4);
    memcpy(context + 12, &counter, 4);
    hasContext = 1;
    contextApplication = application;
    line("create-context application=\"%s\" filter=\"%s\" description=\"%s\"", nameOf(application), value,
         described(application, value, description, sizeof description));
    pthread_mutex_unlock(&lock);
    free(value);
}

void APMAttachContext(uint32_t application, const uint8_t *requestinfo)
{
    if (!requestinfo)
        return;
    pthread_mutex_lock(&lock);
    memcpy(context, requestinfo, CONTEXT_SIZE);
    hasContext = 1;
    contextApplication = application;
    line("attach-context application=\"%s\"", nameOf(application));
    pthread_mutex_unlock(&lock);
}

int APMGetContext(uint8_t *requestinfo)
{
    if (!hasContext)
        return 0;
    memcpy(requestinfo, context, CONTEXT_SIZE);
    return 1;
}

void APMReleaseContext(void)
{
    if (!hasContext)
        return;
    pthread_mutex_lock(&lock);
    line("release-context");
    hasContext = 0;
    pthread_mutex_unlock(&lock);
}

int APMHasActiveContext(uint8_t level)
{
    (void)level;
    return hasContext;
}

int APMGetSyncMark(uint8_t *syncMark)
{
    return APMGetContext(syncMark);
}

void APMSetSyncMark(const uint8_t *syncMark)
{
    char mark[2 * CONTEXT_SIZE + 1];
    if (!syncMark)
        return;
    hex(syncMark, mark);
    pthread_mutex_lock(&lock);
    line("sync-mark mark=%s", mark);
    pthread_mutex_unlock(&lock);
}

int APMDetachThread(uint64_t *transaction)
{
    *transaction = 0;
    if (!hasContext)
        return 0;
    pthread_mutex_lock(&lock);
    struct entry *e = addEntry(NULL);
    memcpy(e->context, context, CONTEXT_SIZE);
    e->application = contextApplication;
    *transaction = e->handle;
    line("detach-thread transaction=%llu", (unsigned long long)e->handle);
    hasContext = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

void APMAttachThread(uint64_t transaction)
{
    pthread_mutex_lock(&lock);
    struct entry *e = find(transaction);
    if (e && !e->name) {
        memcpy(context, e->context, CONTEXT_SIZE);
        contextApplication = e->application;
        hasContext = 1;
        line("attach-thread transaction=%llu", (unsigned long long)transaction);
        removeEntry(transaction);
    }
    pthread_mutex_unlock(&lock);
}

/* ---- the agent ---- */

int APMIsConnected(void)
{
    pthread_mutex_lock(&lock);
    int connected = openLog() != NULL;
    pthread_mutex_unlock(&lock);
    return connected;
}

int APMIsCompatible(uint32_t size, uint8_t *message)
{
    if (message && size > 0)
        snprintf((char *)message, size, "%s", STUB_VERSION);
    return 1;
}

/* ---- modules and events ---- */

uint32_t APMCSRegisterModule(const wchar16 *moduleName)
{
    pthread_mutex_lock(&lock);
    struct entry *e = addEntry(utf8(moduleName));
    line("register-module handle=%llu name=\"%s\"", (unsigned long long)e->handle, e->name);
    uint32_t handle = (uint32_t)e->handle;
    pthread_mutex_unlock(&lock);
    return handle;
}

void APMUnregisterModule(uint32_t module)
{
    pthread_mutex_lock(&lock);
    removeEntry(module);
    pthread_mutex_unlock(&lock);
}

void APMCSModuleRegisterEvent(uint32_t module, uint64_t eventId, const wchar16 *eventDescription,
                              const wchar16 *parameterDescription)
{
    char *description = utf8(eventDescription), *parameters = utf8(parameterDescription);
    pthread_mutex_lock(&lock);
    struct entry *e = find(module);
    if (e)
        append(&e->names, ";%llu=%s", (unsigned long long)eventId, description);
    line("register-event module=\"%s\" event=%llu description=\"%s\" parameters=\"%s\"", nameOf(module),
         (unsigned long long)eventId, description, parameters);
    pthread_mutex_unlock(&lock);
    free(description);
    free(parameters);
}

/* One event line; text is the string or parameter values sent with it, or NULL. */
static void event(uint32_t module, uint64_t eventId, uint8_t level, uint8_t flags, const char *text)
{
    char key[24], description[128];
    snprintf(key, sizeof key, "%llu", (unsigned long long)eventId);
    pthread_mutex_lock(&lock);
    line("event module=\"%s\" event=%llu description=\"%s\" level=%u flags=%u%s%s%s", nameOf(module),
         (unsigned long long)eventId, described(module, key, description, sizeof description), level, flags,
         text ? " values=\"" : "", text ? text : "", text ? "\"" : "");
    pthread_mutex_unlock(&lock);
}

void APMEvent(uint32_t module, uint64_t eventId, uint8_t level, uint8_t flags)
{
    event(module, eventId, level, flags, NULL);
}

void APMCSEventStr(uint32_t module, uint64_t eventId, uint8_t level, uint8_t flags, const wchar16 *param)
{
    char *text = utf8(param);
    event(module, eventId, level, flags, text);
    free(text);
}

void APMEventParam(uint32_t module, uint64_t eventId, uint8_t level, uint8_t flags, struct param *param)
{
    event(module, eventId, level, flags, param && param->values ? param->values : "");
}

/* ---- parameter lists: the values as text, separated by ";" ---- */

struct param *APMParamInit(void)
{
    return calloc(1, sizeof(struct param));
}

struct param *APMParamAdd32(struct param *param, uint32_t value)
{
    if (param)
        append(&param->values, param->values ? ";%u" : "%u", value);
    return param;
}

struct param *APMParamAdd64(struct param *param, uint64_t value)
{
    if (param)
        append(&param->values, param->values ? ";%llu" : "%llu", (unsigned long long)value);
    return param;
}

struct param *SWTCSParamAddString(struct param *param, const wchar16 *value)
{
    char *text = utf8(value);
    if (param)
        append(&param->values, param->values ? ";%s" : "%s", text);
    free(text);
    return param;
}

struct param *APMParamFree(struct param *param)
{
    if (param) {
        free(param->values);
        free(param);
    }
    return NULL;
}

/* ---- reports ---- */

/* One report line: its kind, the application, three named strings and what follows them. */
static void report(const char *kind, uint32_t application, const char *firstName, const wchar16 *first,
                   const char *secondName, const wchar16 *second, const char *thirdName, const wchar16 *third,
                   const char *rest)
{
    char *a = utf8(first), *b = utf8(second), *c = utf8(third);
    pthread_mutex_lock(&lock);
    line("%s application=\"%s\" %s=\"%s\" %s=\"%s\" %s=\"%s\"%s", kind, nameOf(application), firstName, a,
         secondName, b, thirdName, c, rest);
    pthread_mutex_unlock(&lock);
    free(a);
    free(b);
    free(c);
}

void APMCSReport(uint32_t application, const wchar16 *filterValue, const wchar16 *reportKey,
                 const wchar16 *description)
{
    report("report", application, "filter", filterValue, "key", reportKey, "description", description, "");
}

void APMCSReportValue(uint32_t application, const wchar16 *reportKey, const wchar16 *valueKey,
                      const wchar16 *value)
{
    report("report-value", application, "key", reportKey, "name", valueKey, "value", value, "");
}

void APMCSReportContent(uint32_t application, const wchar16 *reportKey, const wchar16 *fileName,
                        const wchar16 *mimeType, const uint8_t *data, uint64_t size)
{
    char rest[32];
    (void)data;
    snprintf(rest, sizeof rest, " size=%llu", (unsigned long long)size);
    report("report-content", application, "key", reportKey, "file", fileName, "type", mimeType, rest);
}

void APMCSReportFile(uint32_t application, const wchar16 *reportKey, const wchar16 *fileName,
                     const wchar16 *mimeType, void *stream)
{
    (void)stream;
    report("report-file", application, "key", reportKey, "file", fileName, "type", mimeType, "");
}
