/*
 * Device stand-in for the modem lines of a serial port. A pseudo-terminal (socat's pty) has
 * none, so TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC fail on it with ENOTTY. Loaded with
 * LD_PRELOAD, this library wraps ioctl: where the real call fails with ENOTTY or EINVAL for
 * one of those requests, it keeps the line bits for that descriptor and succeeds, so a
 * stand-in port's lines read back as they were set, all low at first.
 * Build: gcc -shared -fPIC -o stubs/bin/ptymodem.so stubs/ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

#define MAX_FDS 4096

static int lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    int *bits = va_arg(ap, int *);
    va_end(ap);

    if (real_ioctl == NULL)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    int rc = real_ioctl(fd, request, bits);
    if (rc == 0 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_FDS)
    {
        return rc;
    }
    switch (request)
    {
        case TIOCMGET:
            *bits = lines[fd];
            return 0;
        case TIOCMSET:
            lines[fd] = *bits;
            return 0;
        case TIOCMBIS:
            lines[fd] |= *bits;
            return 0;
        case TIOCMBIC:
            lines[fd] &= ~*bits;
            return 0;
    }
    return rc;
}
