/* Stand-in for the few Windows kernel32 functions the launcher imports (GameProc and Program).
 * Mono sends kernel32.dll imports to its own process, so this library, loaded with LD_PRELOAD,
 * answers them from /proc. Build: gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* The handle is the pid itself; 0 when there is no such process. */
void *OpenProcess(int desired, int inherit, int pid)
{
    char p[64];
    (void)desired; (void)inherit;
    snprintf(p, sizeof p, "/proc/%d", pid);
    return pid > 0 && access(p, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

/* The target of /proc/<pid>/exe as UTF-16 (CharSet.Unicode); *size is the buffer's length in
 * characters on entry and the path's length on return. */
int QueryFullProcessImageNameW(void *h, int flags, uint16_t *name, int *size)
{
    char p[64], buf[4096];
    int i = 0, n = 0;
    (void)flags;
    snprintf(p, sizeof p, "/proc/%d/exe", (int)(intptr_t)h);
    ssize_t len = readlink(p, buf, sizeof buf - 1);
    if (len <= 0) return 0;
    while (i < len) {
        unsigned char c = (unsigned char)buf[i];
        uint32_t cp; int more;
        if (c < 0x80) { cp = c; more = 0; }
        else if (c >= 0xF0) { cp = c & 0x07; more = 3; }
        else if (c >= 0xE0) { cp = c & 0x0F; more = 2; }
        else { cp = c & 0x1F; more = 1; }
        for (i++; more > 0 && i < len; more--, i++) cp = (cp << 6) | (buf[i] & 0x3F);
        if (n + (cp >= 0x10000 ? 2 : 1) >= *size) return 0;
        if (cp >= 0x10000) {
            cp -= 0x10000;
            name[n++] = (uint16_t)(0xD800 + (cp >> 10));
            name[n++] = (uint16_t)(0xDC00 + (cp & 0x3FF));
        }
        else name[n++] = (uint16_t)cp;
    }
    name[n] = 0;
    *size = n;
    return 1;
}

int QueryFullProcessImageName(void *h, int flags, uint16_t *name, int *size)
{
    return QueryFullProcessImageNameW(h, flags, name, size);
}

int CloseHandle(void *h) { (void)h; return 1; }

/* Self-test lines then reach the calling shell's console. */
int AttachConsole(int pid) { (void)pid; return 1; }
