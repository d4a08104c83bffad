/* Stand-in for the game client (a 32-bit Windows process, sro_client.exe) that is not here.
   Copied into a client folder as sro_client.exe and started as `sro_client.exe <image>`: it maps the
   memory image a test wrote and waits until it is killed; stubs/winapi reads it through /proc.
   Image (little-endian): u32 count, then per region: u64 address, u64 size, u32 Windows PAGE_*
   protection, i32 name length, name (UTF-8; non-empty = part of that module, mapped from a file so
   it is listed as a module), u32 data length, data. Prints "ready" once everything is mapped. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <limits.h>
#include <libgen.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/prctl.h>
#include "../common.h"

static int linux_prot(uint32_t p)
{
    switch (p & 0xFF) {
    case 0x02: return PROT_READ;
    case 0x04: case 0x08: return PROT_READ | PROT_WRITE;
    case 0x10: return PROT_EXEC;
    case 0x20: return PROT_READ | PROT_EXEC;
    case 0x40: case 0x80: return PROT_READ | PROT_WRITE | PROT_EXEC;
    default: return PROT_NONE;
    }
}

static void die(const char *what) { perror(what); exit(1); }

static void rd(FILE *f, void *p, size_t n) { if (n && fread(p, 1, n, f) != n) die("image"); }

int main(int argc, char **argv)
{
    if (argc < 2) { fprintf(stderr, "usage: %s <image>\n", argv[0]); return 2; }
    /* Lets a non-parent reader attach where Yama restricts it. */
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY, 0, 0, 0);
    FILE *f = fopen(argv[1], "rb");
    if (!f) die(argv[1]);
    /* Module files live beside the image, in .mod/, named as the module. */
    char img[PATH_MAX], dir[PATH_MAX];
    snprintf(img, sizeof img, "%s", argv[1]);
    snprintf(dir, sizeof dir, "%s/.mod", dirname(img));
    mkdir(dir, 0755);
    char names[64][256]; uint64_t bases[64]; int nmods = 0;
    uint32_t count; rd(f, &count, 4);
    for (uint32_t i = 0; i < count; i++) {
        uint64_t addr, size; uint32_t prot, dlen; int32_t nlen; char name[256] = "";
        rd(f, &addr, 8); rd(f, &size, 8); rd(f, &prot, 4); rd(f, &nlen, 4);
        if (nlen < 0 || nlen > 255) die("name");
        rd(f, name, (size_t)nlen); name[nlen] = 0;
        rd(f, &dlen, 4);
        char *data = malloc(dlen ? dlen : 1);
        rd(f, data, dlen);
        if (dlen > size) dlen = (uint32_t)size;
        void *at;
        if (nlen) {
            /* The first region of a module sets its base; later ones sit at their offset in the file. */
            int m = 0;
            while (m < nmods && strcmp(names[m], name)) m++;
            if (m == nmods) { strcpy(names[m], name); bases[m] = addr; nmods++; }
            char path[PATH_MAX + 300]; snprintf(path, sizeof path, "%s/%s", dir, name);
            int fd = open(path, O_RDWR | O_CREAT, 0644);
            if (fd < 0) die(path);
            off_t off = (off_t)(addr - bases[m]);
            struct stat st; fstat(fd, &st);
            if ((uint64_t)st.st_size < off + size && ftruncate(fd, off + size)) die("ftruncate");
            if (pwrite(fd, data, dlen, off) != (ssize_t)dlen) die("pwrite");
            at = mmap((void *)addr, size, linux_prot(prot), MAP_PRIVATE | MAP_FIXED_NOREPLACE, fd, off);
            close(fd);
        } else {
            at = mmap((void *)addr, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
            if (at != MAP_FAILED) { memcpy(at, data, dlen); mprotect(at, size, linux_prot(prot)); }
        }
        if (at != (void *)addr) die("mmap");
        free(data);
    }
    fclose(f);
    /* Scratch area that stubs/winapi's VirtualAllocEx hands out from. */
    if (mmap((void *)SCRATCH_BASE, SCRATCH_SIZE, PROT_READ | PROT_WRITE | PROT_EXEC,
             MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0) != (void *)SCRATCH_BASE)
        die("scratch");
    printf("ready\n");
    fflush(stdout);
    for (;;) pause();
}
