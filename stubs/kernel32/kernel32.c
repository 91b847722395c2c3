/* Stand-in for the Windows loader (kernel32's LoadLibraryW and FreeLibrary), which this machine
   does not have. LoadLibraryW maps a file that starts with "MZ" read-only and gives out the address
   of the mapping as its handle, as the loader gives out a module's base address; FreeLibrary unmaps
   a mapping that it gave out. Nothing in the file is run. */
#include <fcntl.h>
#include <stdint.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_HANDLES 256

static struct { void *address; size_t size; } modules[MAX_HANDLES];

void *LoadLibraryW(const uint16_t *path)
{
    char name[4096];
    size_t n = 0;
    /* UTF-16 to UTF-8, one code unit at a time. */
    for (; *path && n + 3 < sizeof name; path++)
    {
        uint16_t c = *path;
        if (c < 0x80)
            name[n++] = (char)c;
        else if (c < 0x800)
        {
            name[n++] = (char)(0xC0 | (c >> 6));
            name[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            name[n++] = (char)(0xE0 | (c >> 12));
            name[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            name[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    name[n] = '\0';

    int file = open(name, O_RDONLY);
    if (file < 0)
        return NULL;
    struct stat info;
    void *address = MAP_FAILED;
    if (fstat(file, &info) == 0 && info.st_size >= 2)
        address = mmap(NULL, (size_t)info.st_size, PROT_READ, MAP_PRIVATE, file, 0);
    close(file);
    if (address == MAP_FAILED)
        return NULL;
    const char *magic = address;
    if (magic[0] == 'M' && magic[1] == 'Z')
    {
        for (int i = 0; i < MAX_HANDLES; i++)
        {
            if (modules[i].address == NULL)
            {
                modules[i].address = address;
                modules[i].size = (size_t)info.st_size;
                return address;
            }
        }
    }
    munmap(address, (size_t)info.st_size);
    return NULL;
}

int FreeLibrary(void *module)
{
    for (int i = 0; module != NULL && i < MAX_HANDLES; i++)
    {
        if (modules[i].address == module)
        {
            munmap(module, modules[i].size);
            modules[i].address = NULL;
            return 1;
        }
    }
    return 0;
}
