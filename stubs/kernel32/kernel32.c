/* Stand-in for the Windows loader (kernel32's LoadLibraryW and FreeLibrary), which this machine
   does not have. It maps nothing: LoadLibraryW checks that the file opens and starts with "MZ" and
   gives out a small handle for it; FreeLibrary takes back a handle that it gave out. */
#include <stdint.h>
#include <stdio.h>

#define MAX_HANDLES 256

static char in_use[MAX_HANDLES + 1];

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

    FILE *file = fopen(name, "rb");
    if (file == NULL)
        return NULL;
    char magic[2] = { 0 };
    size_t read = fread(magic, 1, 2, file);
    fclose(file);
    if (read != 2 || magic[0] != 'M' || magic[1] != 'Z')
        return NULL;

    for (intptr_t handle = 1; handle <= MAX_HANDLES; handle++)
    {
        if (!in_use[handle])
        {
            in_use[handle] = 1;
            return (void *)handle;
        }
    }
    return NULL;
}

int FreeLibrary(void *module)
{
    intptr_t handle = (intptr_t)module;
    if (handle < 1 || handle > MAX_HANDLES || !in_use[handle])
        return 0;
    in_use[handle] = 0;
    return 1;
}
