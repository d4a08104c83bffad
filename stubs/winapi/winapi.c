/* Stand-in for the Windows libraries kernel32.dll and psapi.dll, which are not here: Mono loads this
   library for both through the dllmap in 001_SroRemoteMemory/SroRemote.Memory.dll.config. It implements
   the calls ProcessMemoryReader and PacketInjector make, with their Windows meaning, on /proc/<pid>
   (maps, process_vm_readv/writev). Errors are the Windows codes, set in errno, which Mono's
   Marshal.GetLastWin32Error reads. A process whose exe is named *.exe (the stand-in client,
   stubs/game) is a 32-bit (WOW64) process: only its mappings below 4 GiB are seen.
   Handles: a process handle is its pid; a thread handle has THREAD_TAG set. Remote threads cannot run
   x86 code here: CreateRemoteThread appends "start param" (hex) to THREAD_LOG in the client folder and
   the thread counts as finished with exit code 0. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <string.h>
#include <errno.h>
#include <unistd.h>
#include <fcntl.h>
#include <limits.h>
#include <libgen.h>
#include <sys/uio.h>
#include "../common.h"

typedef int BOOL;
typedef uint32_t DWORD;
#define THREAD_TAG 0x40000000UL
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_PARTIAL_COPY 299
#define ERROR_NOACCESS 998
#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define MEM_IMAGE 0x1000000

typedef struct { void *BaseAddress, *AllocationBase; DWORD AllocationProtect; size_t RegionSize; DWORD State, Protect, Type; } MEMORY_BASIC_INFORMATION;
typedef struct { void *lpBaseOfDll; DWORD SizeOfImage; void *EntryPoint; } MODULEINFO;

static BOOL fail(int code) { errno = code; return 0; }
static pid_t pid_of(void *h) { uintptr_t v = (uintptr_t)h; return (v == 0 || (v & THREAD_TAG)) ? 0 : (pid_t)v; }

/* The exe's path; empty when the process is gone. */
static int exe_path(pid_t pid, char *out, size_t n)
{
    char p[64]; snprintf(p, sizeof p, "/proc/%d/exe", pid);
    ssize_t k = readlink(p, out, n - 1);
    if (k <= 0) return 0;
    out[k] = 0;
    return 1;
}

static int is_wow64(pid_t pid)
{
    char e[PATH_MAX];
    if (!exe_path(pid, e, sizeof e)) return 0;
    size_t l = strlen(e);
    return l > 4 && strcmp(e + l - 4, ".exe") == 0;
}

/* Highest user address + 1 as Windows shows it. */
static uint64_t space_end(pid_t pid) { return is_wow64(pid) ? 0x100000000ULL : 0x7FFFFFFF0000ULL; }

typedef struct { uint64_t start, end; char perms[5]; char path[PATH_MAX]; } mapping;

/* Calls fn for each mapping below the visible end; fn returns nonzero to stop. Returns 0 if gone. */
static int each_map(pid_t pid, int (*fn)(const mapping *, void *), void *ctx)
{
    char p[64]; snprintf(p, sizeof p, "/proc/%d/maps", pid);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    uint64_t lim = space_end(pid);
    char line[PATH_MAX + 128];
    mapping m;
    while (fgets(line, sizeof line, f)) {
        unsigned long long s, e; int off = 0;
        m.path[0] = 0;
        if (sscanf(line, "%llx-%llx %4s %*s %*s %*s %n", &s, &e, m.perms, &off) < 3) continue;
        if (off) { snprintf(m.path, sizeof m.path, "%s", line + off); m.path[strcspn(m.path, "\n")] = 0; }
        if (s >= lim) break;
        m.start = s; m.end = e < lim ? e : lim;
        if (fn(&m, ctx)) break;
    }
    fclose(f);
    return 1;
}

static DWORD win_prot(const char *p)
{
    int r = p[0] == 'r', w = p[1] == 'w', x = p[2] == 'x';
    if (x) return w ? 0x40 : r ? 0x20 : 0x10;
    if (w) return 0x04;
    return r ? 0x02 : 0x01;
}

/* A file-backed mapping (not [heap] etc.) belongs to a module. */
static int is_module(const mapping *m) { return m->path[0] == '/'; }

/* ---- kernel32 ---- */

void *OpenProcess(DWORD rights, BOOL inherit, int pid)
{
    char p[64]; snprintf(p, sizeof p, "/proc/%d/maps", pid);
    if (pid <= 0 || access(p, R_OK) != 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    return (void *)(uintptr_t)pid;
}

BOOL CloseHandle(void *h) { return h ? 1 : fail(ERROR_INVALID_HANDLE); }

BOOL IsWow64Process(void *h, BOOL *wow64)
{
    pid_t pid = pid_of(h);
    char e[PATH_MAX];
    if (!pid || !exe_path(pid, e, sizeof e)) return fail(ERROR_INVALID_HANDLE);
    *wow64 = is_wow64(pid);
    return 1;
}

static BOOL vm_io(void *h, void *addr, void *buf, size_t size, size_t *done, int write)
{
    pid_t pid = pid_of(h);
    if (done) *done = 0;
    if (!pid) return fail(ERROR_INVALID_HANDLE);
    if ((uint64_t)(uintptr_t)addr + size > space_end(pid)) return fail(write ? ERROR_NOACCESS : ERROR_PARTIAL_COPY);
    struct iovec local = { buf, size }, remote = { addr, size };
    ssize_t n = write ? process_vm_writev(pid, &local, 1, &remote, 1, 0) : process_vm_readv(pid, &local, 1, &remote, 1, 0);
    if (write && n < 0) {
        /* Windows writes into read-only/code pages too: /proc/<pid>/mem does (copy-on-write). */
        char p[64]; snprintf(p, sizeof p, "/proc/%d/mem", pid);
        int fd = open(p, O_WRONLY);
        if (fd >= 0) { n = pwrite(fd, buf, size, (off_t)(uintptr_t)addr); close(fd); }
    }
    if (n < 0) return fail(write ? ERROR_NOACCESS : ERROR_PARTIAL_COPY);
    if (done) *done = (size_t)n;
    /* A short copy is a failure with the count of bytes that did move. */
    return (size_t)n == size ? 1 : fail(ERROR_PARTIAL_COPY);
}

BOOL ReadProcessMemory(void *h, void *addr, void *buf, size_t size, size_t *read)
{ return vm_io(h, addr, buf, size, read, 0); }

BOOL WriteProcessMemory(void *h, void *addr, const void *buf, size_t size, size_t *written)
{ return vm_io(h, addr, (void *)buf, size, written, 1); }

typedef struct { uint64_t addr, prev_end; MEMORY_BASIC_INFORMATION *mbi; int found; } query;

static int query_fn(const mapping *m, void *c)
{
    query *q = c;
    if (q->addr < m->start) {
        /* A gap before this mapping: free up to its start. */
        q->mbi->RegionSize = m->start - q->addr;
        q->found = 1;
        return 1;
    }
    if (q->addr < m->end) {
        DWORD prot = win_prot(m->perms);
        q->mbi->AllocationBase = (void *)(uintptr_t)m->start;
        q->mbi->AllocationProtect = prot;
        q->mbi->RegionSize = m->end - q->addr;
        q->mbi->State = MEM_COMMIT;
        q->mbi->Protect = prot;
        q->mbi->Type = is_module(m) ? MEM_IMAGE : MEM_PRIVATE;
        q->found = 1;
        return 1;
    }
    return 0;
}

size_t VirtualQueryEx(void *h, void *address, MEMORY_BASIC_INFORMATION *mbi, size_t len)
{
    pid_t pid = pid_of(h);
    if (!pid) return fail(ERROR_INVALID_HANDLE);
    if (len < sizeof *mbi) return fail(ERROR_INVALID_PARAMETER);
    uint64_t end = space_end(pid);
    query q = { (uint64_t)(uintptr_t)address & ~0xFFFULL, 0, mbi, 0 };
    if (q.addr >= end) return fail(ERROR_INVALID_PARAMETER);
    memset(mbi, 0, sizeof *mbi);
    mbi->BaseAddress = (void *)(uintptr_t)q.addr;
    if (!each_map(pid, query_fn, &q)) return fail(ERROR_INVALID_HANDLE);
    if (!q.found) mbi->RegionSize = end - q.addr; /* free to the end of the space */
    if (mbi->State != MEM_COMMIT) { mbi->State = MEM_FREE; mbi->Protect = 0x01; }
    return sizeof *mbi;
}

/* Allocation bump pointers in each stand-in's scratch area, by pid. */
static struct { pid_t pid; uint64_t next; } scratch[64];

void *VirtualAllocEx(void *h, void *addr, size_t size, DWORD type, DWORD protect)
{
    pid_t pid = pid_of(h);
    if (!pid) { errno = ERROR_INVALID_HANDLE; return NULL; }
    int i = 0;
    while (i < 63 && scratch[i].pid && scratch[i].pid != pid) i++;
    if (scratch[i].pid != pid) { scratch[i].pid = pid; scratch[i].next = SCRATCH_BASE; }
    uint64_t at = scratch[i].next, sz = (size + 0xFFF) & ~0xFFFULL;
    if (size == 0 || at + sz > SCRATCH_BASE + SCRATCH_SIZE) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    scratch[i].next = at + sz;
    return (void *)(uintptr_t)at;
}

BOOL VirtualFreeEx(void *h, void *addr, size_t size, DWORD type) { return pid_of(h) ? 1 : fail(ERROR_INVALID_HANDLE); }

static unsigned long threads;

void *CreateRemoteThread(void *h, void *attrs, size_t stack, void *start, void *param, DWORD flags, DWORD *tid)
{
    pid_t pid = pid_of(h);
    char e[PATH_MAX], log[PATH_MAX + 32];
    if (!pid || !exe_path(pid, e, sizeof e)) { errno = ERROR_INVALID_HANDLE; return NULL; }
    snprintf(log, sizeof log, "%s/" THREAD_LOG, dirname(e));
    FILE *f = fopen(log, "a");
    if (!f) { errno = ERROR_NOACCESS; return NULL; }
    fprintf(f, "%llx %llx\n", (unsigned long long)(uintptr_t)start, (unsigned long long)(uintptr_t)param);
    fclose(f);
    if (tid) *tid = (DWORD)++threads;
    return (void *)(uintptr_t)(THREAD_TAG | threads);
}

DWORD WaitForSingleObject(void *h, DWORD ms) { return 0; /* WAIT_OBJECT_0: the thread has finished */ }

BOOL GetExitCodeThread(void *h, DWORD *code)
{
    if (!((uintptr_t)h & THREAD_TAG)) return fail(ERROR_INVALID_HANDLE);
    *code = 0;
    return 1;
}

/* ---- psapi ---- */

typedef struct { char names[256][PATH_MAX]; uint64_t base[256], end[256]; int n; } modlist;

static int mod_fn(const mapping *m, void *c)
{
    modlist *l = c;
    if (!is_module(m)) return 0;
    for (int i = 0; i < l->n; i++)
        if (!strcmp(l->names[i], m->path)) { if (m->end > l->end[i]) l->end[i] = m->end; return 0; }
    if (l->n == 256) return 1;
    strcpy(l->names[l->n], m->path); l->base[l->n] = m->start; l->end[l->n] = m->end; l->n++;
    return 0;
}

static const char *base_name(const char *p) { const char *s = strrchr(p, '/'); return s ? s + 1 : p; }

/* Modules in Windows order: the exe's module first, then by address. */
static modlist *modules(pid_t pid)
{
    static modlist l;
    char e[PATH_MAX];
    l.n = 0;
    if (!exe_path(pid, e, sizeof e) || !each_map(pid, mod_fn, &l)) return NULL;
    for (int i = 1; i < l.n; i++)
        if (!strcmp(base_name(l.names[i]), base_name(e))) {
            char t[PATH_MAX]; uint64_t b = l.base[i], x = l.end[i];
            strcpy(t, l.names[i]);
            memmove(l.names[1], l.names[0], sizeof l.names[0] * i);
            memmove(l.base + 1, l.base, 8 * i); memmove(l.end + 1, l.end, 8 * i);
            strcpy(l.names[0], t); l.base[0] = b; l.end[0] = x;
            break;
        }
    return &l;
}

static int find_mod(modlist *l, void *hmod)
{
    for (int i = 0; l && i < l->n; i++) if (l->base[i] == (uint64_t)(uintptr_t)hmod) return i;
    return -1;
}

BOOL EnumProcessModulesEx(void *h, void **mods, DWORD cb, DWORD *needed, DWORD filter)
{
    pid_t pid = pid_of(h);
    modlist *l = pid ? modules(pid) : NULL;
    if (!l) return fail(ERROR_INVALID_HANDLE);
    for (int i = 0; i < l->n && (i + 1) * sizeof(void *) <= cb; i++) mods[i] = (void *)(uintptr_t)l->base[i];
    *needed = (DWORD)(l->n * sizeof(void *));
    return 1;
}

DWORD GetModuleBaseNameW(void *h, void *hmod, uint16_t *name, DWORD size)
{
    pid_t pid = pid_of(h);
    modlist *l = pid ? modules(pid) : NULL;
    int i = find_mod(l, hmod);
    if (i < 0 || size == 0) return fail(ERROR_INVALID_HANDLE);
    const char *s = base_name(l->names[i]);
    DWORD n = 0;
    for (; s[n] && n + 1 < size; n++) name[n] = (unsigned char)s[n];
    name[n] = 0;
    return n;
}

BOOL GetModuleInformation(void *h, void *hmod, MODULEINFO *info, DWORD cb)
{
    pid_t pid = pid_of(h);
    modlist *l = pid ? modules(pid) : NULL;
    int i = find_mod(l, hmod);
    if (i < 0) return fail(ERROR_INVALID_HANDLE);
    if (cb < sizeof *info) return fail(ERROR_INVALID_PARAMETER);
    info->lpBaseOfDll = (void *)(uintptr_t)l->base[i];
    info->SizeOfImage = (DWORD)(l->end[i] - l->base[i]);
    info->EntryPoint = NULL;
    return 1;
}
