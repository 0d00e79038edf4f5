/* Stand-in for the user32.dll and kernel32.dll functions that TerminalLauncher imports, for Mono
 * on Linux (mapped by the dllmap in TerminalLauncher.exe.config). It is not Windows:
 * - a window is a folder $TMPDIR/win32-stub/<hwnd> shared between processes, holding "pid",
 *   "class", one "prop.<name>" file a property and one "msg.*" file a message that the window's
 *   own process reads (the stand-in terminal does);
 * - a mount-point reparse point is a symbolic link;
 * - job objects accept everything: the launcher's own finally ends its workers;
 * - the caption drag of a dialog does nothing. */
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int (*enum_callback)(void *hwnd, void *data);

/* UTF-16 to UTF-8, always terminated. */
static void narrow(const wchar16 *s, int count, char *out, size_t size) {
    size_t n = 0;
    for (int i = 0; (count < 0 ? s[i] != 0 : i < count) && n + 4 < size; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16; returns the number of units, not counting the terminator written after them. */
static int widen(const char *s, wchar16 *out, int size) {
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p && n + 2 < size;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 + (c >> 10); c = 0xDC00 + (c & 0x3FF); }
        out[n++] = c;
    }
    out[n] = 0;
    return n;
}

static void window_file(void *hwnd, const char *name, char *out, size_t size) {
    const char *tmp = getenv("TMPDIR");
    int n = snprintf(out, size, "%s/win32-stub", tmp && *tmp ? tmp : "/tmp");
    if (hwnd) n += snprintf(out + n, size - n, "/%lld", (long long)(intptr_t)hwnd);
    if (name) snprintf(out + n, size - n, "/%s", name);
}

static int read_text(const char *path, char *out, size_t size) {
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(out, 1, size - 1, f);
    fclose(f);
    out[n] = 0;
    return 1;
}

/* Written to a hidden name first and renamed, so a reader sees the whole text or nothing. */
static int write_text(void *hwnd, const char *name, const char *text) {
    char path[PATH_MAX], tmp[PATH_MAX + 32];
    struct stat st;
    window_file(hwnd, NULL, path, sizeof path);
    if (stat(path, &st) != 0) return 0;
    snprintf(tmp, sizeof tmp, "%s/.%d.tmp", path, getpid());
    window_file(hwnd, name, path, sizeof path);
    FILE *f = fopen(tmp, "wb");
    if (!f) return 0;
    fputs(text, f);
    fclose(f);
    return rename(tmp, path) == 0;
}

/* A message for the window's own process, named so that it sorts after the earlier ones. */
static int post(void *hwnd, const char *text) {
    char name[64];
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    snprintf(name, sizeof name, "msg.%lld%09ld.%d", (long long)t.tv_sec, t.tv_nsec, getpid());
    return write_text(hwnd, name, text);
}

int EnumWindows(enum_callback callback, void *data) {
    char path[PATH_MAX], text[32];
    window_file(NULL, NULL, path, sizeof path);
    DIR *dir = opendir(path);
    if (!dir) return 1;
    for (struct dirent *e; (e = readdir(dir));) {
        char *end;
        long long hwnd = strtoll(e->d_name, &end, 10);
        window_file((void *)(intptr_t)hwnd, "pid", path, sizeof path);
        /* A window whose process is gone is not live. */
        if (*end || hwnd <= 0 || !read_text(path, text, sizeof text) || (kill(atoi(text), 0) != 0 && errno == ESRCH)) continue;
        if (!callback((void *)(intptr_t)hwnd, data)) break;
    }
    closedir(dir);
    return 1;
}

unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *pid) {
    char path[PATH_MAX], text[32] = "0";
    window_file(hwnd, "pid", path, sizeof path);
    read_text(path, text, sizeof text);
    if (pid) *pid = atoi(text);
    return atoi(text);
}

int GetClassNameW(void *hwnd, wchar16 *value, int max) {
    char path[PATH_MAX], text[512];
    window_file(hwnd, "class", path, sizeof path);
    if (max <= 0 || !read_text(path, text, sizeof text)) return 0;
    return widen(text, value, max);
}

static void prop_name(const wchar16 *name, char *out, size_t size) {
    char text[256];
    narrow(name, -1, text, sizeof text);
    snprintf(out, size, "prop.%s", text);
}

void *GetPropW(void *hwnd, const wchar16 *name) {
    char file[300], path[PATH_MAX], text[32];
    prop_name(name, file, sizeof file);
    window_file(hwnd, file, path, sizeof path);
    return read_text(path, text, sizeof text) ? (void *)(intptr_t)strtoll(text, NULL, 10) : NULL;
}

int SetPropW(void *hwnd, const wchar16 *name, void *value) {
    char file[300], text[32];
    prop_name(name, file, sizeof file);
    snprintf(text, sizeof text, "%lld", (long long)(intptr_t)value);
    return write_text(hwnd, file, text);
}

void *RemovePropW(void *hwnd, const wchar16 *name) {
    char file[300], path[PATH_MAX];
    void *value = GetPropW(hwnd, name);
    prop_name(name, file, sizeof file);
    window_file(hwnd, file, path, sizeof path);
    unlink(path);
    return value;
}

int ShowWindowAsync(void *hwnd, int command) {
    char text[32];
    snprintf(text, sizeof text, "show %d", command);
    return post(hwnd, text);
}

int SetForegroundWindow(void *hwnd) { return post(hwnd, "foreground"); }

int PostMessage(void *hwnd, unsigned int message, intptr_t w, intptr_t l) {
    char text[96];
    snprintf(text, sizeof text, "post %u %lld %lld", message, (long long)w, (long long)l);
    return post(hwnd, text);
}

/* The dialog's caption drag: nothing to release and no window manager message to send. */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, unsigned int message, intptr_t w, intptr_t l) { return 0; }

typedef struct { int reparse; char path[]; } file_handle;

void *CreateFileW(const wchar16 *path, unsigned int access, unsigned int share, void *security, unsigned int creation, unsigned int flags, void *template) {
    char name[PATH_MAX];
    struct stat st;
    narrow(path, -1, name, sizeof name);
    int reparse = (flags & 0x00200000) != 0;
    if ((reparse ? lstat(name, &st) : stat(name, &st)) != 0) return (void *)(intptr_t)-1;
    file_handle *h = malloc(sizeof(file_handle) + strlen(name) + 1);
    h->reparse = reparse;
    strcpy(h->path, name);
    return h;
}

unsigned int GetFinalPathNameByHandleW(file_handle *h, wchar16 *path, unsigned int length, unsigned int flags) {
    char full[PATH_MAX];
    wchar16 wide[PATH_MAX];
    if (!realpath(h->path, full)) return 0;
    int n = widen(full, wide, PATH_MAX);
    if ((unsigned int)n >= length) return n + 1;
    memcpy(path, wide, (n + 1) * sizeof(wchar16));
    return n;
}

/* FSCTL_SET_REPARSE_POINT turns the empty folder into a link to the substitute name without its
 * \??\ prefix; FSCTL_GET_REPARSE_POINT gives the link back in the same mount-point layout. */
int DeviceIoControl(file_handle *h, unsigned int code, unsigned char *input, int input_size, unsigned char *output, int output_size, int *returned, void *overlapped) {
    char target[PATH_MAX];
    uint16_t field[4];
    uint32_t tag = 0xA0000003;
    if (returned) *returned = 0;
    if (code == 0x000900A4) {
        if (input_size < 16 || memcmp(input, &tag, 4) != 0) { errno = EINVAL; return 0; }
        memcpy(field, input + 8, 8);
        if (16 + field[0] + field[1] > input_size) { errno = EINVAL; return 0; }
        narrow((const wchar16 *)(input + 16 + field[0]), field[1] / 2, target, sizeof target);
        if (strncmp(target, "\\??\\", 4) != 0) { errno = EINVAL; return 0; }
        return rmdir(h->path) == 0 && symlink(target + 4, h->path) == 0;
    }
    if (code == 0x000900A8) {
        wchar16 name[PATH_MAX + 4];
        ssize_t n = readlink(h->path, target, sizeof target - 1);
        if (n < 0) return 0;
        target[n] = 0;
        int print = widen(target, name + 4, PATH_MAX) * 2, sub = print + 8;
        memcpy(name, u"\\??\\", 8);
        int total = 16 + sub + 2 + print + 2;
        if (total > output_size) { errno = ENOBUFS; return 0; }
        memset(output, 0, total);
        uint16_t header[6] = { total - 8, 0, 0, sub, sub + 2, print };
        memcpy(output, &tag, 4);
        memcpy(output + 4, header, 12);
        memcpy(output + 16, name, sub);
        memcpy(output + 18 + sub, name + 4, print);
        if (returned) *returned = total;
        return 1;
    }
    errno = ENOSYS;
    return 0;
}

/* Reads [section] key=value from an ini file in UTF-8 or, with its byte order mark, UTF-16. */
unsigned int GetPrivateProfileIntW(const wchar16 *section, const wchar16 *key, int fallback, const wchar16 *path) {
    char name[PATH_MAX], want_section[256], want_key[256], current[256] = "";
    static char raw[1 << 20], text[3 << 20];
    narrow(path, -1, name, sizeof name);
    narrow(section, -1, want_section, sizeof want_section);
    narrow(key, -1, want_key, sizeof want_key);
    FILE *f = fopen(name, "rb");
    if (!f) return fallback;
    size_t n = fread(raw, 1, sizeof raw - 2, f);
    fclose(f);
    raw[n] = raw[n + 1] = 0;
    if (n >= 2 && (unsigned char)raw[0] == 0xFF && (unsigned char)raw[1] == 0xFE) narrow((const wchar16 *)(raw + 2), (n - 2) / 2, text, sizeof text);
    else strcpy(text, raw);
    for (char *line = strtok(text, "\r\n"); line; line = strtok(NULL, "\r\n")) {
        while (*line == ' ' || *line == '\t') line++;
        char *end = line + strlen(line), *equals = strchr(line, '=');
        while (end > line && (end[-1] == ' ' || end[-1] == '\t')) *--end = 0;
        if (*line == '[' && end > line && end[-1] == ']') { snprintf(current, sizeof current, "%.*s", (int)(end - line - 2), line + 1); continue; }
        if (!equals || strcasecmp(current, want_section) != 0) continue;
        char *k_end = equals;
        while (k_end > line && (k_end[-1] == ' ' || k_end[-1] == '\t')) k_end--;
        if ((size_t)(k_end - line) == strlen(want_key) && strncasecmp(line, want_key, k_end - line) == 0) return (unsigned int)strtol(equals + 1, NULL, 10);
    }
    return fallback;
}

void *CreateJobObjectW(void *security, const wchar16 *name) { return malloc(1); }
int SetInformationJobObject(void *job, int type, void *info, int size) { return 1; }
int AssignProcessToJobObject(void *job, void *process) { return 1; }
int CloseHandle(void *handle) { free(handle); return 1; }
