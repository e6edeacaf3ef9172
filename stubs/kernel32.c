/* Stand-in for kernel32.dll on Linux: not Windows code. It gives M1SchemaReader the three calls it
   makes (OpenProcess, ReadProcessMemory, CloseHandle). Mono looks kernel32.dll up in its internal
   table, where this library is found when it is preloaded (LD_PRELOAD). Reads use process_vm_readv,
   so they stay read-only. Build: gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <sys/uio.h>

/* The handle is the process id itself, or 0 when no such process lives. */
void *OpenProcess(uint32_t access, int inherit, uint32_t pid) {
    if (pid == 0 || (kill((pid_t)pid, 0) != 0 && errno != EPERM)) return 0;
    return (void *)(uintptr_t)pid;
}

/* True only when the whole size came back; the bytes read are set either way. */
int ReadProcessMemory(void *process, const void *address, void *buffer, int size, intptr_t *read) {
    struct iovec local = { buffer, (size_t)size }, remote = { (void *)address, (size_t)size };
    ssize_t got = size > 0 ? process_vm_readv((pid_t)(uintptr_t)process, &local, 1, &remote, 1, 0) : 0;
    if (read) *read = got < 0 ? 0 : got;
    return got == size;
}

int CloseHandle(void *handle) {
    return 1;
}
