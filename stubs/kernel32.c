/*
 * Stand-in for the few kernel32 calls the plug-in makes, built to kernel32.dll.so beside each
 * program (.NET on Linux loads "kernel32.dll" from that name): the module the game stand-in
 * registered, VirtualProtect over mprotect, the instruction cache flush and the process handle.
 */
#include <stdint.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define PAGE_READONLY 0x02
#define PAGE_READWRITE 0x04
#define PAGE_EXECUTE_READ 0x20
#define PAGE_EXECUTE_READWRITE 0x40
#define MOST_PAGES 64

static char module_name[64];
static uintptr_t module_base;
static size_t module_pages;
static uint32_t page_protection[MOST_PAGES];

static int to_prot(uint32_t protection)
{
    switch (protection)
    {
        case PAGE_READONLY: return PROT_READ;
        case PAGE_READWRITE: return PROT_READ | PROT_WRITE;
        case PAGE_EXECUTE_READ: return PROT_READ | PROT_EXEC;
        case PAGE_EXECUTE_READWRITE: return PROT_READ | PROT_WRITE | PROT_EXEC;
        default: return -1;
    }
}

/* The game stand-in lays its module in page-aligned memory and names it here; it starts read and execute. */
int RegisterModule(const uint16_t *name, void *base, size_t size)
{
    size_t i = 0;
    for (; name[i] != 0 && i < sizeof module_name - 1; i++) module_name[i] = (char)name[i];
    module_name[i] = 0;
    module_base = (uintptr_t)base;
    module_pages = (size + 4095) / 4096;
    if (module_pages > MOST_PAGES) return 0;
    for (i = 0; i < module_pages; i++) page_protection[i] = PAGE_EXECUTE_READ;
    return mprotect(base, module_pages * 4096, PROT_READ | PROT_EXEC) == 0;
}

void *GetModuleHandleW(const uint16_t *name)
{
    size_t i = 0;
    if (module_base == 0) return NULL;
    for (; name[i] != 0 && module_name[i] != 0; i++)
        if ((char)name[i] != module_name[i]) return NULL;
    return name[i] == 0 && module_name[i] == 0 ? (void *)module_base : NULL;
}

int VirtualProtect(void *address, size_t size, uint32_t protection, uint32_t *old_protection)
{
    uintptr_t start = (uintptr_t)address & ~(uintptr_t)4095;
    uintptr_t end = ((uintptr_t)address + size + 4095) & ~(uintptr_t)4095;
    int prot = to_prot(protection);
    if (prot < 0 || start < module_base || end > module_base + module_pages * 4096) return 0;
    if (mprotect((void *)start, end - start, prot) != 0) return 0;
    *old_protection = page_protection[(start - module_base) / 4096];
    for (uintptr_t page = start; page < end; page += 4096) page_protection[(page - module_base) / 4096] = protection;
    return 1;
}

int FlushInstructionCache(void *process, void *address, size_t size)
{
    (void)process;
    __builtin___clear_cache((char *)address, (char *)address + size);
    return 1;
}

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}
