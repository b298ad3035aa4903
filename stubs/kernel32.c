/* Stand-in for the Win32 process heap of kernel32.dll, as far as xp_regex calls it.
   xp_regex is 32-bit code that keeps a heap block's address in an Int32, so every block is
   mapped below 2 GB, as in a 32-bit Windows process, with its size in a header before it. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <sys/mman.h>

#define STEP 0x10000UL
#define FIRST 0x10000000UL
#define LIMIT 0x80000000UL

void *GetProcessHeap(void)
{
    static int heap;
    return &heap;
}

void *HeapAlloc(void *heap, uint32_t flags, uint32_t size)
{
    size_t total = (size + sizeof(size_t) + STEP - 1) & ~(STEP - 1);
    for (uintptr_t at = FIRST; at + total <= LIMIT; at += STEP) {
        size_t *block = mmap((void *)at, total, PROT_READ | PROT_WRITE,
                             MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block == MAP_FAILED)
            continue;
        if ((uintptr_t)block != at) { /* a kernel that ignores MAP_FIXED_NOREPLACE */
            munmap(block, total);
            continue;
        }
        *block = total;
        return block + 1;
    }
    return NULL;
}

int HeapFree(void *heap, uint32_t flags, void *memory)
{
    size_t *block = (size_t *)memory - 1;
    return munmap(block, *block) == 0;
}

/* Frees what Marshal.StringToHGlobalAnsi hands out, which is malloc's under Mono. */
void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
