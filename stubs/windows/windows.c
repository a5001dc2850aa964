/* Stand-in for the Windows calls Orbit imports (dwmapi.dll and user32.dll), for builds off Windows.
   Built into libdwmapi.so and libuser32.so beside the exe, where Mono looks for those DLLs.
   There is no desktop window manager here: attributes are accepted and no other window is ever found. */
#include <stdint.h>

int DwmSetWindowAttribute(void *window, int attribute, int *value, int size)
{
    return 0;
}

void *FindWindow(const uint16_t *className, const uint16_t *title)
{
    return 0;
}

int ShowWindow(void *window, int command)
{
    return 0;
}

int SetForegroundWindow(void *window)
{
    return 0;
}
