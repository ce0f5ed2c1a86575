/*
 * Stand-in for a real serial line's modem lines (LD_PRELOAD library).
 *
 * The instrument stand-in serves the program over a pseudo-terminal, which has no modem lines:
 * there the ioctls TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC fail with ENOTTY, and Mono's
 * SerialPort then cannot open the port. This library answers those four with success when the
 * real call fails with ENOTTY (TIOCMGET reporting no line raised), and leaves every other call
 * as it is.
 *
 * Build: gcc -shared -fPIC -o stubs/modem_lines_preload.so stubs/modem_lines_preload.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argument);

    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && argument != NULL)
            *(int *)argument = 0;
        return 0;
    }

    return result;
}
