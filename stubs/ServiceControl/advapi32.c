/* Stand-in for Windows' service control manager (advapi32.dll), for running the setup tool off
 * Windows. .NET loads it as advapi32.dll.so. Each service is a text file named after it in the
 * folder MIROUTER_SCM_DIR (default /tmp/mirouter-scm), holding its display name, ImagePath, start
 * type and state (1 stopped, 4 running). Failures set errno to the Windows error code. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef unsigned short wchar;
typedef struct { unsigned type, state, accepted, exitCode, specificExitCode, checkPoint, waitHint; } ServiceStatus;
typedef struct { char display[512], image[4096]; unsigned start, state; } Service;
typedef struct { char path[4096]; } Handle;
static int manager;

static void utf8(const wchar *text, char *out, size_t size)
{
    size_t n = 0;
    for (; text && *text && n + 4 < size; text++) {
        unsigned c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

static int load(const char *path, Service *s)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    char line[4700];
    memset(s, 0, sizeof *s);
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        if (!strncmp(line, "DisplayName=", 12)) snprintf(s->display, sizeof s->display, "%s", line + 12);
        else if (!strncmp(line, "ImagePath=", 10)) snprintf(s->image, sizeof s->image, "%s", line + 10);
        else if (!strncmp(line, "Start=", 6)) s->start = atoi(line + 6);
        else if (!strncmp(line, "State=", 6)) s->state = atoi(line + 6);
    }
    fclose(f);
    return 1;
}

static int save(const char *path, const Service *s)
{
    FILE *f = fopen(path, "w");
    if (!f) { errno = 5; return 0; }
    fprintf(f, "DisplayName=%s\nImagePath=%s\nStart=%u\nState=%u\n", s->display, s->image, s->start, s->state);
    fclose(f);
    return 1;
}

static Handle *handle(const wchar *name)
{
    const char *dir = getenv("MIROUTER_SCM_DIR");
    char text[512];
    utf8(name, text, sizeof text);
    if (!dir || !*dir) dir = "/tmp/mirouter-scm";
    mkdir(dir, 0755);
    Handle *h = malloc(sizeof *h);
    snprintf(h->path, sizeof h->path, "%s/%s", dir, text);
    return h;
}

static void report(const Service *s, ServiceStatus *status)
{
    memset(status, 0, sizeof *status);
    status->type = 16;
    status->state = s->state;
}

void *OpenSCManager(const wchar *machine, const wchar *database, unsigned rights) { return &manager; }

void *OpenService(void *scm, const wchar *name, unsigned rights)
{
    Handle *h = handle(name);
    if (access(h->path, F_OK) == 0) return h;
    free(h);
    errno = 1060;
    return NULL;
}

void *CreateService(void *scm, const wchar *name, const wchar *display, unsigned rights, unsigned type, unsigned start,
                    unsigned errorControl, const wchar *path, const wchar *group, void *tag, const wchar *dependencies,
                    const wchar *account, const wchar *password)
{
    Handle *h = handle(name);
    Service s = { .start = start, .state = 1 };
    if (access(h->path, F_OK) == 0) { free(h); errno = 1073; return NULL; }
    utf8(display, s.display, sizeof s.display);
    utf8(path, s.image, sizeof s.image);
    if (!save(h->path, &s)) { free(h); return NULL; }
    return h;
}

int ChangeServiceConfig(Handle *h, unsigned type, unsigned start, unsigned errorControl, const wchar *path,
                        const wchar *group, void *tag, const wchar *dependencies, const wchar *account,
                        const wchar *password, const wchar *display)
{
    Service s;
    if (!load(h->path, &s)) { errno = 1060; return 0; }
    if (start != 0xFFFFFFFFu) s.start = start;
    if (path) utf8(path, s.image, sizeof s.image);
    if (display) utf8(display, s.display, sizeof s.display);
    return save(h->path, &s);
}

int QueryServiceStatus(Handle *h, ServiceStatus *status)
{
    Service s;
    if (!load(h->path, &s)) { errno = 1060; return 0; }
    report(&s, status);
    return 1;
}

int ControlService(Handle *h, unsigned control, ServiceStatus *status)
{
    Service s;
    if (!load(h->path, &s)) { errno = 1060; return 0; }
    if (control == 1) {
        if (s.state != 4) { report(&s, status); errno = 1062; return 0; }
        s.state = 1;
        if (!save(h->path, &s)) return 0;
    }
    report(&s, status);
    return 1;
}

int StartService(Handle *h, unsigned count, const wchar **arguments)
{
    Service s;
    char file[4096];
    if (!load(h->path, &s)) { errno = 1060; return 0; }
    if (s.state == 4) { errno = 1056; return 0; }
    snprintf(file, sizeof file, "%s", s.image[0] == '"' ? s.image + 1 : s.image);
    file[strcspn(file, "\"")] = 0;
    if (access(file, F_OK) != 0) { errno = 2; return 0; }
    s.state = 4;
    return save(h->path, &s);
}

int DeleteService(Handle *h)
{
    if (unlink(h->path) != 0) { errno = 1060; return 0; }
    return 1;
}

int CloseServiceHandle(void *h)
{
    if (h != &manager) free(h);
    return 1;
}
