/*
 * Replacement for the lane controller library lc_atm_server.3.0.0.dll, built for Linux as
 * liblc_atm_server.so and mapped from LCLayer's DllImport name by the <dllmap> in
 * QuareVik.exe.config. It holds only the las_* functions that LCLayer calls.
 *
 * las_init reads "port=" from the ini file that LCLayer names (server.ini, looked up beside this
 * library); las_start listens on 127.0.0.1 at that port for one lane controller at a time.
 * One message a line, UTF-8, fields separated by TAB:
 *   query from the LC:  COMMAND<TAB>name=value<TAB>...
 *   response to it:     RESPONSE<TAB>code<TAB>text<TAB>name=value...
 *   signal to it:       SIGNAL<TAB>name<TAB>name=value...
 * An array parameter repeats its name once per item. In texts and values, TAB, CR, LF and
 * backslash are written as \t, \r, \n and \\, and read back the same way.
 * A client that connects or leaves becomes a status message (connected, disconnected).
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dlfcn.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

enum { MSG_NULL = 0, MSG_QUERY = 1, MSG_CONNECTED = 5, MSG_DISCONNECTED = 6 };
enum { LAS_NO_ERROR = 0, LAS_ERROR_GENERIC = 1 };

typedef struct message {
    int type;
    char *command;
    int count;
    char **names;
    char **values;
    struct message *next;
} message;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t taken = PTHREAD_COND_INITIALIZER;
static int leaving;
static int port;
static int version;
static int running;
static int listen_fd = -1;
static int client_fd = -1;
static int sent_count;
static pthread_t worker;
static message *first, *last, *current;

/* The message being built belongs to the thread that builds it: signals come from other
 * threads than responses. */
static __thread char *out;
static __thread size_t out_len, out_size;

static void free_message(message *m)
{
    if (!m) return;
    for (int i = 0; i < m->count; i++) {
        free(m->names[i]);
        free(m->values[i]);
    }
    free(m->names);
    free(m->values);
    free(m->command);
    free(m);
}

/* Called with the lock held. */
static void enqueue(message *m)
{
    if (last) last->next = m;
    else first = m;
    last = m;
}

static void clear_queue(void)
{
    while (first) {
        message *m = first;
        first = m->next;
        free_message(m);
    }
    last = NULL;
    free_message(current);
    current = NULL;
}

static message *status_message(int type)
{
    message *m = calloc(1, sizeof *m);
    m->type = type;
    return m;
}

static char *unescape(const char *s)
{
    char *r = malloc(strlen(s) + 1), *p = r;
    for (; *s; s++) {
        if (*s == '\\' && s[1]) {
            s++;
            *p++ = *s == 't' ? '\t' : *s == 'n' ? '\n' : *s == 'r' ? '\r' : *s;
        } else
            *p++ = *s;
    }
    *p = 0;
    return r;
}

/* A line COMMAND<TAB>name=value... becomes a query. */
static message *parse_query(char *line)
{
    message *m = status_message(MSG_QUERY);
    char *save = NULL;
    char *field = strtok_r(line, "\t", &save);
    m->command = strdup(field ? field : "");
    while ((field = strtok_r(NULL, "\t", &save))) {
        char *eq = strchr(field, '=');
        if (eq) *eq = 0;
        m->names = realloc(m->names, (m->count + 1) * sizeof(char *));
        m->values = realloc(m->values, (m->count + 1) * sizeof(char *));
        m->names[m->count] = strdup(field);
        m->values[m->count] = unescape(eq ? eq + 1 : "");
        m->count++;
    }
    return m;
}

static void read_client(int fd)
{
    size_t len = 0, size = 1024;
    char *buf = malloc(size);
    ssize_t n;
    while ((n = read(fd, buf + len, size - len - 1)) > 0) {
        len += n;
        buf[len] = 0;
        char *nl;
        while ((nl = memchr(buf, '\n', len))) {
            *nl = 0;
            if (nl > buf && nl[-1] == '\r') nl[-1] = 0;
            if (buf[0]) {
                message *m = parse_query(buf);
                pthread_mutex_lock(&lock);
                enqueue(m);
                pthread_mutex_unlock(&lock);
            }
            len -= nl + 1 - buf;
            memmove(buf, nl + 1, len);
        }
        if (len + 1 == size) buf = realloc(buf, size *= 2);
    }
    free(buf);
}

static void *serve(void *arg)
{
    (void)arg;
    for (;;) {
        int fd = accept(listen_fd, NULL, NULL);
        if (fd < 0) break;
        pthread_mutex_lock(&lock);
        if (!running) {
            pthread_mutex_unlock(&lock);
            close(fd);
            break;
        }
        client_fd = fd;
        enqueue(status_message(MSG_CONNECTED));
        pthread_mutex_unlock(&lock);

        read_client(fd);

        /* A client that has stopped sending still gets the answers to what it sent: it is let go
         * once the service has taken its disconnected message. */
        pthread_mutex_lock(&lock);
        if (running) {
            enqueue(status_message(MSG_DISCONNECTED));
            leaving = 1;
            while (leaving && running) pthread_cond_wait(&taken, &lock);
        }
        client_fd = -1;
        pthread_mutex_unlock(&lock);
        close(fd);
    }
    return NULL;
}

int32_t las_init(const char *ini_file_name, const char *password)
{
    (void)password;
    /* The name that LCLayer passes is a Windows path: only its last part is used. */
    const char *name = ini_file_name;
    for (const char *p = ini_file_name; *p; p++)
        if (*p == '\\' || *p == '/') name = p + 1;
    Dl_info info;
    char path[4096];
    if (!dladdr((void *)las_init, &info) || !info.dli_fname) return -1;
    const char *slash = strrchr(info.dli_fname, '/');
    int dir_len = slash ? (int)(slash - info.dli_fname) : 1;
    snprintf(path, sizeof path, "%.*s/%s", dir_len, slash ? info.dli_fname : ".", name);

    FILE *f = fopen(path, "r");
    if (!f) return -1;
    char line[256];
    port = 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, " port = %d", &port) == 1) break;
    fclose(f);
    return port > 0 ? 0 : -1;
}

int las_start(int32_t version_count, const int32_t *version_array)
{
    pthread_mutex_lock(&lock);
    int result = LAS_NO_ERROR;
    if (!running) {
        version = version_count > 0 ? version_array[0] : 0;
        struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port) };
        addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        int one = 1;
        listen_fd = socket(AF_INET, SOCK_STREAM, 0);
        setsockopt(listen_fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
        if (port <= 0 || bind(listen_fd, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(listen_fd, 1) < 0) {
            close(listen_fd);
            listen_fd = -1;
            result = LAS_ERROR_GENERIC;
        } else {
            clear_queue();
            running = 1;
            pthread_create(&worker, NULL, serve, NULL);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

void las_stop(void)
{
    pthread_mutex_lock(&lock);
    if (!running) {
        pthread_mutex_unlock(&lock);
        return;
    }
    running = 0;
    pthread_cond_broadcast(&taken);
    shutdown(listen_fd, SHUT_RDWR);
    if (client_fd >= 0) shutdown(client_fd, SHUT_RDWR);
    pthread_mutex_unlock(&lock);

    pthread_join(worker, NULL);

    pthread_mutex_lock(&lock);
    close(listen_fd);
    listen_fd = -1;
    clear_queue();
    pthread_mutex_unlock(&lock);
}

/* Makes the next waiting message the current one: 0 when there was one. */
int las_msgin_get_next(void)
{
    pthread_mutex_lock(&lock);
    int result = LAS_ERROR_GENERIC;
    if (first) {
        free_message(current);
        current = first;
        first = first->next;
        if (!first) last = NULL;
        current->next = NULL;
        if (current->type == MSG_DISCONNECTED) {
            leaving = 0;
            pthread_cond_broadcast(&taken);
        }
        result = LAS_NO_ERROR;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int las_msgin_type(void)
{
    pthread_mutex_lock(&lock);
    int type = current ? current->type : MSG_NULL;
    pthread_mutex_unlock(&lock);
    return type;
}

int las_msgin_clear(void)
{
    pthread_mutex_lock(&lock);
    free_message(current);
    current = NULL;
    pthread_mutex_unlock(&lock);
    return 0;
}

const char *las_msgin_command(void)
{
    pthread_mutex_lock(&lock);
    const char *command = current && current->command ? current->command : "";
    pthread_mutex_unlock(&lock);
    return command;
}

int32_t las_msgin_version(void)
{
    return version;
}

/* The value of a parameter of the current query, or NULL with *err set when it has none. */
static const char *param(const char *name, int *err)
{
    const char *value = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; current && i < current->count && !value; i++)
        if (strcmp(current->names[i], name) == 0) value = current->values[i];
    pthread_mutex_unlock(&lock);
    *err = value ? 0 : 1;
    return value;
}

const char *las_msgin_get_param_utf8_string(const char *param_name, int *size, int *err)
{
    const char *value = param(param_name, err);
    if (!value) value = "";
    *size = (int)strlen(value);
    return value;
}

int las_msgin_get_param_i32(const char *param_name, int *err)
{
    const char *value = param(param_name, err);
    return value ? (int)strtol(value, NULL, 10) : 0;
}

int64_t las_msgin_get_param_i64(const char *param_name, int *err)
{
    const char *value = param(param_name, err);
    return value ? strtoll(value, NULL, 10) : 0;
}

static void out_add(const char *s, size_t n)
{
    if (out_len + n + 2 > out_size) {
        out_size = (out_len + n + 2) * 2;
        out = realloc(out, out_size);
    }
    memcpy(out + out_len, s, n);
    out_len += n;
}

static void out_text(const char *s, int max_size)
{
    size_t n = max_size < 0 ? strlen(s) : strnlen(s, (size_t)max_size);
    for (size_t i = 0; i < n; i++) {
        const char *e = s[i] == '\t' ? "\\t" : s[i] == '\n' ? "\\n" : s[i] == '\r' ? "\\r" : s[i] == '\\' ? "\\\\" : NULL;
        if (e) out_add(e, 2);
        else out_add(s + i, 1);
    }
}

static int out_param(const char *name, const char *value, int max_size)
{
    if (!out_len) return -1;
    out_add("\t", 1);
    out_add(name, strlen(name));
    out_add("=", 1);
    out_text(value, max_size);
    return 0;
}

static int out_number(const char *name, long long value)
{
    char text[32];
    snprintf(text, sizeof text, "%lld", value);
    return out_param(name, text, -1);
}

int las_msgout_create_new_response(int error_code, const char *error_text)
{
    char head[32];
    out_len = 0;
    out_add(head, snprintf(head, sizeof head, "RESPONSE\t%d\t", error_code));
    out_text(error_text ? error_text : "", -1);
    return 0;
}

int las_msgout_create_new_signal(int32_t version_of_signal, const char *command)
{
    (void)version_of_signal;
    out_len = 0;
    out_add("SIGNAL\t", 7);
    out_text(command, -1);
    return 0;
}

int las_msgout_set_param_i32(const char *param_name, int value) { return out_number(param_name, value); }
int las_msgout_set_param_i64(const char *param_name, int64_t value) { return out_number(param_name, value); }
int las_msgout_add_array_item_i32(const char *param_name, int value) { return out_number(param_name, value); }
int las_msgout_add_array_item_i64(const char *param_name, int64_t value) { return out_number(param_name, value); }

int las_msgout_set_param_utf8_string(const char *param_name, const char *str, int max_size)
{
    return out_param(param_name, str, max_size);
}

int las_msgout_add_array_item_utf8_string(const char *param_name, const char *str, int max_size)
{
    return out_param(param_name, str, max_size);
}

/* Writes the message built last as one line; non-zero when none is built or no LC is connected. */
int las_msgout_send(int32_t *message_id)
{
    if (!out_len) return LAS_ERROR_GENERIC;
    out_add("\n", 1);
    pthread_mutex_lock(&lock);
    int result = LAS_ERROR_GENERIC;
    if (client_fd >= 0) {
        size_t done = 0;
        ssize_t n = 0;
        while (done < out_len && (n = send(client_fd, out + done, out_len - done, MSG_NOSIGNAL)) > 0) done += n;
        if (done == out_len) result = LAS_NO_ERROR;
        *message_id = ++sent_count;
    }
    pthread_mutex_unlock(&lock);
    out_len = 0;
    return result;
}
