/* Stand-in for Windows kernel32.dll: LoadLibraryW (dlopen), CreateProcessW (splits the UTF-16
   command line by Windows rules, starts the program in the given folder) and CloseHandle.
   Strings are UTF-16 (CharSet.Unicode); structures have the 64-bit Win32 layout. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <sys/wait.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { void *hProcess, *hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

/* UTF-16 to a new UTF-8 string (NULL stays NULL). */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, i = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00); }
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

/* Windows command-line rules (CommandLineToArgvW): blanks split outside quotes; 2n backslashes
   before a quote give n and the quote toggles, 2n+1 give n and a literal quote; "" inside quotes
   is a literal quote. The first argument ends at the first blank or quote pair, no escapes. */
static char **split(const char *s, int *argc)
{
    size_t cap = strlen(s) + 2;
    char **v = calloc(cap, sizeof *v), *buf = malloc(strlen(s) + cap), *o = buf;
    int n = 0, q = 0;
    while (*s == ' ' || *s == '\t') s++;
    if (*s) {                                   /* argv[0] */
        v[n++] = o;
        for (; *s && (q || (*s != ' ' && *s != '\t')); s++) { if (*s == '"') q = !q; else *o++ = *s; }
        *o++ = 0; q = 0;
    }
    for (;;) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        v[n++] = o;
        while (*s && (q || (*s != ' ' && *s != '\t'))) {
            size_t b = 0;
            while (s[b] == '\\') b++;
            if (s[b] == '"') {
                for (size_t k = 0; k < b / 2; k++) *o++ = '\\';
                s += b;
                if (b & 1) { *o++ = '"'; s++; }
                else if (q && s[1] == '"') { *o++ = '"'; s += 2; }
                else { q = !q; s++; }
            } else if (b) { memcpy(o, s, b); o += b; s += b; }
            else *o++ = *s++;
        }
        *o++ = 0;
    }
    v[n] = NULL; v[n + 1] = buf; *argc = n;   /* buf kept after the NULL for freeing */
    return v;
}

void *LoadLibraryW(const uint16_t *path)
{
    char *p = utf8(path);
    void *h = p ? dlopen(p, RTLD_NOW) : NULL;
    free(p);
    return h;
}

/* The program runs in a grandchild that init adopts, so no zombie is left and the host's own
   SIGCHLD handling (.NET's Process class) is untouched. A pipe carries its pid, then an exec error. */
int CreateProcessW(const uint16_t *app, uint16_t *cmdline, void *procAttr, void *threadAttr, int inherit,
                   uint32_t flags, void *env, const uint16_t *curDir, void *startupInfo, PROCESS_INFORMATION *pi)
{
    (void)procAttr; (void)threadAttr; (void)inherit; (void)flags; (void)env; (void)startupInfo;
    char *a = utf8(app), *c = utf8(cmdline), *d = utf8(curDir);
    int argc = 0, ok = 0, fd[2];
    char **argv = split(c ? c : "", &argc), *buf = argv[argc + 1];
    char *prog = a ? a : argv[0];
    char **sv = calloc(argc + 3, sizeof *sv);   /* fallback: a script without the run bit goes to sh */
    sv[0] = "/bin/sh"; sv[1] = prog;
    for (int i = 1; i < argc; i++) sv[i + 1] = argv[i];
    if (!argc) { argv[0] = prog; argv[1] = NULL; }
    errno = ENOENT;
    if (prog && pipe2(fd, O_CLOEXEC) == 0) {
        pid_t mid = fork();
        if (mid == 0) {
            pid_t pid = fork();
            if (pid == 0) {
                int e = 0;
                if (d && chdir(d) != 0) e = errno;
                else {
                    execv(prog, argv);
                    e = errno;
                    if (e == EACCES || e == ENOEXEC) { execv("/bin/sh", sv); e = errno; }
                }
                if (write(fd[1], &e, sizeof e) < 0) _exit(127);
                _exit(127);
            }
            int r = write(fd[1], &pid, sizeof pid);
            (void)r;
            _exit(0);
        }
        close(fd[1]);
        if (mid > 0) {
            int pid = -1, e;
            while (waitpid(mid, NULL, 0) < 0 && errno == EINTR) ;
            if (read(fd[0], &pid, sizeof pid) == (ssize_t)sizeof pid && pid > 0) {
                if (read(fd[0], &e, sizeof e) == (ssize_t)sizeof e) errno = e;   /* exec failed */
                else {
                    ok = 1;
                    if (pi) { pi->hProcess = (void *)(intptr_t)pid; pi->hThread = (void *)(intptr_t)pid; pi->dwProcessId = pid; pi->dwThreadId = pid; }
                }
            }
        }
        close(fd[0]);
    }
    free(a); free(c); free(d); free(buf); free(argv); free(sv);
    return ok;
}

int CloseHandle(void *h) { (void)h; return 1; }
