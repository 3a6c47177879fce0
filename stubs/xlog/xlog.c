/*
 * Stand-in for the native "xlog" library that src/XLogDll.cs binds, not the library itself:
 * it writes one log file a day, <dir>/<namePrefix>_<yyyyMMdd>.xlog, as gzip members (or plain
 * text) through zlib. isCrypt is ignored: the real library encrypts with its maker's key, which
 * is not here, so this one always writes unencrypted.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <zlib.h>

typedef void (*xlog_callback)(const char *);

static const char *level_names[] = {
    "Debug", "Info", "Warning", "Error", "UnityDebug", "UnityWarning", "UnityError"
};
enum { FLUSH_AT = 64 * 1024 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static xlog_callback debug_callback, create_callback;
static char path[4096];
static int opened, compressed, sync_writes, min_level;
static char *held;
static size_t held_len, held_cap;

static void flush_locked(void)
{
    if (!opened || held_len == 0) return;
    /* Each flush appends one whole gzip member, so the file always reads whole. */
    gzFile file = gzopen(path, compressed ? "ab" : "abT");
    if (file) {
        gzwrite(file, held, (unsigned)held_len);
        gzclose(file);
    }
    held_len = 0;
}

/* Makes dir and any missing parent folders. */
static void make_dirs(const char *dir)
{
    char partial[4096];
    snprintf(partial, sizeof partial, "%s", dir);
    for (char *slash = strchr(partial + 1, '/'); slash; slash = strchr(slash + 1, '/')) {
        *slash = '\0';
        mkdir(partial, 0755);
        *slash = '/';
    }
    mkdir(partial, 0755);
}

static void initialize(const char *dir, const char *prefix, int is_compress, int sync)
{
    char day[16], message[4200];
    struct stat st;
    time_t now = time(NULL);
    struct tm tm;
    xlog_callback callback = NULL;

    pthread_mutex_lock(&lock);
    flush_locked();
    make_dirs(dir);
    localtime_r(&now, &tm);
    strftime(day, sizeof day, "%Y%m%d", &tm);
    snprintf(path, sizeof path, "%s/%s_%s.xlog", dir, prefix, day);
    compressed = is_compress;
    sync_writes = sync;
    int is_new = stat(path, &st) != 0;
    FILE *file = fopen(path, "ab");
    opened = file != NULL;
    if (file) fclose(file);
    if (!opened) {
        snprintf(message, sizeof message, "xlog: cannot create log file %s", path);
        callback = debug_callback;
    } else if (is_new) {
        snprintf(message, sizeof message, "%s", path);
        callback = create_callback;
    }
    pthread_mutex_unlock(&lock);
    if (callback) callback(message);
}

void XLog_initialization(const char *dir, const char *prefix, int is_compress, int is_crypt)
{
    initialize(dir, prefix, is_compress, 0);
}

void XLog_initialization_sync(const char *dir, const char *prefix, int is_compress, int is_crypt)
{
    initialize(dir, prefix, is_compress, 1);
}

void XLog_Write(int level, const char *content)
{
    char stamp[32];
    struct timespec now;
    struct tm tm;

    pthread_mutex_lock(&lock);
    if (opened && level >= min_level) {
        clock_gettime(CLOCK_REALTIME, &now);
        localtime_r(&now.tv_sec, &tm);
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &tm);
        const char *name = level >= 0 && level < 7 ? level_names[level] : "?";
        if (!content) content = "";
        size_t len = snprintf(NULL, 0, "%s.%03ld [%s] %s\n", stamp, now.tv_nsec / 1000000, name, content);
        if (held_len + len + 1 > held_cap) {
            held_cap = (held_len + len + 1) * 2;
            held = realloc(held, held_cap);
        }
        snprintf(held + held_len, len + 1, "%s.%03ld [%s] %s\n", stamp, now.tv_nsec / 1000000, name, content);
        held_len += len;
        if (sync_writes || held_len >= FLUSH_AT) flush_locked();
    }
    pthread_mutex_unlock(&lock);
}

void XLog_SetLevel(int level)
{
    min_level = level;
}

void XLog_appender_flush_sync(void)
{
    pthread_mutex_lock(&lock);
    flush_locked();
    pthread_mutex_unlock(&lock);
}

void XLog_release(void)
{
    pthread_mutex_lock(&lock);
    flush_locked();
    opened = 0;
    pthread_mutex_unlock(&lock);
}

void RegisterDebugCallback(xlog_callback callback)
{
    debug_callback = callback;
}

void RegisterCreateXlogCallback(xlog_callback callback)
{
    create_callback = callback;
}
