/* Stand-in for the native metrics collector (MetricsCollector64.dll / MetricsCollector.dll): records kept in the data file, FlushMetrics posts them through the Post callback. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { const char *Key; const char *Value; } KeyValuePair; /* arrays end with {NULL, NULL} */
typedef int (*PostCallback)(void *context, const char *url, const char *payload, const KeyValuePair *headers);
typedef void (*LogCallback)(void *context, int logLevel, const char *message);

/* Same field order as CalvaVan.Wrappers.MetricsConfiguration. */
typedef struct {
    char *DeviceID, *ApplicationID, *ApplicationName, *ApplicationVersion, *MetricCollectionURL, *MetricDataPath;
    PostCallback Post;
    LogCallback Log;
    void *Context;
    int PostIntervalInSeconds, InitialPostDelaySeconds, PostMaxRecords, DBMaxRecords, DisableSender;
} MetricsConfiguration;

enum { LOG_DEBUG, LOG_INFO, LOG_WARNING, LOG_ERROR }; /* the numbering of Logging.LogLevel */

static MetricsConfiguration config;
static int initialized;

static int shutdown_collector(void);

static void log_message(int level, const char *message)
{
    if (config.Log)
        config.Log(config.Context, level, message);
}

static char *copy(const char *s)
{
    return s ? strdup(s) : NULL;
}

/* Whole file as a string, NULL when it can't be read. */
static char *read_file(const char *path, long offset)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f) - offset;
    char *text = calloc(1, size + 1);
    fseek(f, offset, SEEK_SET);
    fread(text, 1, size, f);
    fclose(f);
    return text;
}

/* Writes s as a JSON string; NULL gives an empty one. */
static void put_string(FILE *f, const char *s)
{
    fputc('"', f);
    for (; s && *s; s++) {
        unsigned char c = *s;
        if (c == '"' || c == '\\')
            fprintf(f, "\\%c", c);
        else if (c < 0x20)
            fprintf(f, "\\u%04x", c);
        else
            fputc(c, f);
    }
    fputc('"', f);
}

static void put_pairs(FILE *f, const char *name, const KeyValuePair *pairs)
{
    fprintf(f, ",\"%s\":{", name);
    for (int i = 0; pairs && pairs[i].Key; i++) {
        fputs(i ? "," : "", f);
        put_string(f, pairs[i].Key);
        fputc(':', f);
        put_string(f, pairs[i].Value);
    }
    fputc('}', f);
}

static int initialize(MetricsConfiguration configuration)
{
    if (initialized)
        return 1;
    config = configuration;
    /* The strings are the caller's temporary copies: keep our own. */
    config.DeviceID = copy(configuration.DeviceID);
    config.ApplicationID = copy(configuration.ApplicationID);
    config.ApplicationName = copy(configuration.ApplicationName);
    config.ApplicationVersion = copy(configuration.ApplicationVersion);
    config.MetricCollectionURL = copy(configuration.MetricCollectionURL);
    config.MetricDataPath = copy(configuration.MetricDataPath);
    /* Windows paths: a backslash separates folders. */
    for (char *p = config.MetricDataPath; p && *p; p++)
        if (*p == '\\')
            *p = '/';
    FILE *f = config.MetricDataPath ? fopen(config.MetricDataPath, "a") : NULL;
    if (!f) {
        log_message(LOG_ERROR, "Metrics collector: the data file can't be opened");
        initialized = 1;
        shutdown_collector();
        return 2;
    }
    fclose(f);
    initialized = 1;
    log_message(LOG_DEBUG, "Metrics collector initialized");
    return 0;
}

/* One record a line, already in its JSON form. */
static int record(const char *moduleName, const char *metricName, int metricType, int metricValue, const KeyValuePair *keyValuePairs, const KeyValuePair *tags)
{
    FILE *f = initialized ? fopen(config.MetricDataPath, "a") : NULL;
    if (!f)
        return 1;
    fputs("{\"module\":", f);
    put_string(f, moduleName);
    fputs(",\"name\":", f);
    put_string(f, metricName);
    fprintf(f, ",\"type\":%d,\"value\":%d", metricType, metricValue);
    put_pairs(f, "values", keyValuePairs);
    put_pairs(f, "tags", tags);
    fprintf(f, ",\"created\" : \"%ld\"}\n", (long)time(NULL));
    fclose(f);
    return 0;
}

/* Posts every stored record at once; only an accepted post (200, 201, 202) removes them. */
static int flush(void)
{
    char *records = initialized ? read_file(config.MetricDataPath, 0) : NULL;
    if (!records)
        return 1;
    long length = strlen(records);
    int status = 0;
    if (length > 0 && config.Post) {
        char *payload;
        size_t size;
        FILE *f = open_memstream(&payload, &size);
        fputs("{\"header\":{\"dusr\":", f);
        put_string(f, config.DeviceID);
        fputs(",\"daid\":", f);
        put_string(f, config.ApplicationID);
        fputs(",\"dapp\":", f);
        put_string(f, config.ApplicationName);
        fputs(",\"dapv\":", f);
        put_string(f, config.ApplicationVersion);
        fputs("},\"records\":[", f);
        for (char *line = strtok(records, "\n"), *next; line; line = next) {
            next = strtok(NULL, "\n");
            fprintf(f, "%s%s", line, next ? "," : "");
        }
        fputs("]}", f);
        fclose(f);
        KeyValuePair headers[] = { { "Content-Type", "application/json" }, { NULL, NULL } };
        status = config.Post(config.Context, config.MetricCollectionURL, payload, headers);
        free(payload);
        if (status == 200 || status == 201 || status == 202) {
            /* Records added while posting stay for the next flush. */
            char *rest = read_file(config.MetricDataPath, length);
            f = fopen(config.MetricDataPath, "w");
            fputs(rest ? rest : "", f);
            fclose(f);
            free(rest);
            log_message(LOG_INFO, "Metrics collector: records sent");
            status = 0;
        } else {
            log_message(LOG_WARNING, "Metrics collector: records not accepted, kept for the next flush");
        }
    }
    free(records);
    return status;
}

static int shutdown_collector(void)
{
    if (!initialized)
        return 0;
    free(config.DeviceID);
    free(config.ApplicationID);
    free(config.ApplicationName);
    free(config.ApplicationVersion);
    free(config.MetricCollectionURL);
    free(config.MetricDataPath);
    memset(&config, 0, sizeof config);
    initialized = 0;
    return 0;
}

/* The exports: any thread of the process may call them, one at a time (the callbacks run inside). */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
#define LOCKED(call) { pthread_mutex_lock(&lock); int result = call; pthread_mutex_unlock(&lock); return result; }

int InitializeMetricsCollector(MetricsConfiguration configuration) LOCKED(initialize(configuration))
int RecordMetric(const char *moduleName, const char *metricName, int metricType, int metricValue, const KeyValuePair *keyValuePairs, const KeyValuePair *tags) LOCKED(record(moduleName, metricName, metricType, metricValue, keyValuePairs, tags))
int FlushMetrics(void) LOCKED(flush())
int ShutdownMetricsCollector(void) LOCKED(shutdown_collector())
