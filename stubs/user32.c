/* Stand-in for Windows' user32.dll on Linux, where Mono loads it as libuser32.so.
 * It is not the real library and covers only the calls the program makes:
 * SetProcessDPIAware answers true, and mouse_event sends no click but writes one
 * line per call (flags and position) to the file named by USER32_STANDIN_LOG,
 * or to stderr when that variable is not set.
 * Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int SetProcessDPIAware(void)
{
    return 1;
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, uint32_t data, uintptr_t extra)
{
    const char *path = getenv("USER32_STANDIN_LOG");
    FILE *out = path ? fopen(path, "a") : stderr;
    if (out == NULL) return;
    fprintf(out, "mouse_event flags=0x%04x dx=%d dy=%d\n", (unsigned)flags, (int)dx, (int)dy);
    if (out == stderr) fflush(out); else fclose(out);
}
