/*
 * user32.dll.so - a plain stand-in for the Windows clipboard, so that garbedor runs in a Linux
 * terminal. It holds only the user32 functions that conlib calls: one clipboard for the process,
 * holding the kernel32 global memory block handed to SetClipboardData for each format.
 */
#include <stdint.h>
#include <stddef.h>

#define FORMATS 32

static void *g_data[FORMATS];

int32_t OpenClipboard(void *owner)
{
    return 1;
}

int32_t CloseClipboard(void)
{
    return 1;
}

int32_t EmptyClipboard(void)
{
    for (int i = 0; i < FORMATS; i++)
        g_data[i] = NULL;
    return 1;
}

void *GetClipboardData(uint32_t format)
{
    return format < FORMATS ? g_data[format] : NULL;
}

void *SetClipboardData(uint32_t format, void *mem)
{
    if (format >= FORMATS)
        return NULL;
    g_data[format] = mem;
    return mem;
}
