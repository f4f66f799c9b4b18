/* Stand-in for the Windows host's kernel32.dll, for quavonix under Mono on Linux: only the process calls that
 * Native declares and this host reaches. quavonix.exe.config maps kernel32.dll here. A handle is a file descriptor,
 * or a struct child for a process (its thread handle is the same struct); GetCurrentProcess is Windows' -1. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>
#include <sys/wait.h>
#include <unistd.h>

typedef uint16_t wchar;
typedef void *HANDLE;

typedef struct { int nLength; void *lpSecurityDescriptor; int bInheritHandle; } SECURITY_ATTRIBUTES;
typedef struct {
    int cb; wchar *lpReserved, *lpDesktop, *lpTitle;
    int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    short wShowWindow, cbReserved2;
    void *lpReserved2; HANDLE hStdInput, hStdOutput, hStdError;
} STARTUPINFO;
typedef struct { HANDLE hProcess, hThread; int dwProcessId, dwThreadId; } PROCESS_INFORMATION;

struct child { pid_t pid; int refs, done, code, terminated; };

#define STILL_ACTIVE 259
#define STARTF_USESTDHANDLES 0x100

/* A descriptor is small; a struct child lives on the heap, far above it. */
static int is_fd(HANDLE h) { return (intptr_t)h >= 0 && (intptr_t)h < 0x10000; }

/* UTF-16 to UTF-8, n units or up to a NUL when n < 0. */
static char *narrow(const wchar *w, long n)
{
    if (n < 0) for (n = 0; w[n]; n++) {}
    char *s = malloc(n * 3 + 1), *o = s;
    for (long i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }

int IsWow64Process2(HANDLE process, uint16_t *processMachine, uint16_t *nativeMachine)
{
    struct utsname u;
    if (uname(&u) != 0) return 0;
    *processMachine = 0;    /* not running under emulation */
    *nativeMachine = strcmp(u.machine, "aarch64") == 0 ? 0xAA64 : 0x8664;
    return 1;
}

int DuplicateHandle(HANDLE fromProcess, HANDLE h, HANDLE toProcess, HANDLE *out, unsigned access, int inherit,
                    unsigned options)
{
    int fd = dup((int)(intptr_t)h);
    if (fd < 0) return 0;
    *out = (HANDLE)(intptr_t)fd;
    return 1;
}

HANDLE CreateFileW(const wchar *name, unsigned access, unsigned share, SECURITY_ATTRIBUTES *attrs, unsigned creation,
                   unsigned flags, HANDLE templ)
{
    char *path = narrow(name, -1);
    int mode = (access & 0xC0000000) == 0xC0000000 ? O_RDWR : access & 0x40000000 ? O_WRONLY : O_RDONLY;
    int fd = open(strcmp(path, "NUL") == 0 ? "/dev/null" : path, mode);
    free(path);
    return (HANDLE)(intptr_t)fd;    /* -1 is INVALID_HANDLE_VALUE */
}

/* The command line split as Windows does for a quoted path and plain arguments. */
static char **split(const char *line)
{
    char **argv = calloc(strlen(line) + 2, sizeof *argv);
    char *word = malloc(strlen(line) + 1);
    int argc = 0;
    while (*line) {
        while (*line == ' ' || *line == '\t') line++;
        if (!*line) break;
        int quoted = 0, n = 0;
        for (; *line && (quoted || (*line != ' ' && *line != '\t')); line++)
            if (*line == '"') quoted = !quoted;
            else word[n++] = *line;
        word[n] = 0;
        argv[argc++] = strdup(word);
    }
    free(word);
    return argv;
}

int CreateProcessW(const wchar *application, wchar *commandLine, void *processAttrs, void *threadAttrs,
                   int inheritHandles, unsigned flags, const wchar *environment, const wchar *directory,
                   STARTUPINFO *start, PROCESS_INFORMATION *info)
{
    char *line = narrow(commandLine, -1);
    char **argv = split(line);
    free(line);

    /* The block: KEY=VALUE\0 each, then one more \0. */
    long entries = 0, n;
    const wchar *w;
    for (w = environment; w && *w; w += n + 1, entries++) for (n = 0; w[n]; n++) {}
    char **envp = calloc(entries + 1, sizeof *envp);
    entries = 0;
    for (w = environment; w && *w; w += n + 1) {
        for (n = 0; w[n]; n++) {}
        envp[entries++] = narrow(w, n);
    }

    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    char *cwd = directory ? narrow(directory, -1) : NULL;
    if (cwd) posix_spawn_file_actions_addchdir_np(&actions, cwd);
    if (start && (start->dwFlags & STARTF_USESTDHANDLES)) {
        posix_spawn_file_actions_adddup2(&actions, (int)(intptr_t)start->hStdInput, 0);
        posix_spawn_file_actions_adddup2(&actions, (int)(intptr_t)start->hStdOutput, 1);
        posix_spawn_file_actions_adddup2(&actions, (int)(intptr_t)start->hStdError, 2);
    }
    pid_t pid = 0;
    int failed = argv[0] ? posix_spawn(&pid, argv[0], &actions, NULL, argv, environment ? envp : environ) : EINVAL;
    posix_spawn_file_actions_destroy(&actions);

    free(cwd);
    for (char **p = argv; *p; p++) free(*p);
    free(argv);
    for (char **p = envp; *p; p++) free(*p);
    free(envp);
    if (failed) { errno = failed; return 0; }

    struct child *c = calloc(1, sizeof *c);
    c->pid = pid;
    c->refs = 2;            /* hProcess and hThread */
    info->hProcess = info->hThread = c;
    info->dwProcessId = info->dwThreadId = pid;
    return 1;
}

unsigned WaitForSingleObject(HANDLE h, unsigned ms)
{
    struct child *c = h;
    int status;
    while (!c->done) {
        if (waitpid(c->pid, &status, 0) < 0) { if (errno == EINTR) continue; return 0xFFFFFFFF; }
        c->done = 1;
        /* A child ended by TerminateProcess keeps the code it was given. */
        if (WIFEXITED(status)) c->code = WEXITSTATUS(status);
        else if (!c->terminated) c->code = 128 + WTERMSIG(status);
    }
    return 0;               /* WAIT_OBJECT_0 */
}

int GetExitCodeProcess(HANDLE h, unsigned *code)
{
    struct child *c = h;
    *code = c->done ? (unsigned)c->code : STILL_ACTIVE;
    return 1;
}

int TerminateProcess(HANDLE h, unsigned code)
{
    struct child *c = h;
    c->code = (int)code;
    c->terminated = 1;
    return kill(c->pid, SIGKILL) == 0;
}

int CloseHandle(HANDLE h)
{
    if (is_fd(h)) return close((int)(intptr_t)h) == 0;
    struct child *c = h;
    if (--c->refs == 0) free(c);
    return 1;
}
