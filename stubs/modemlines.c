/*
 * Stand-in for a serial port's modem lines, preloaded with LD_PRELOAD.
 * A pseudo-terminal has no RTS/DTR lines, so the modem-line ioctls fail with ENOTTY and
 * SerialPort.Open gives up. This library answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC itself,
 * keeping the line bits it was given, only when the real call fails with ENOTTY.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *bits = va_arg(args, int *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, bits);
    if (result != -1 || errno != ENOTTY)
        return result;
    switch (request) {
    case TIOCMGET: *bits = lines; return 0;
    case TIOCMSET: lines = *bits; return 0;
    case TIOCMBIS: lines |= *bits; return 0;
    case TIOCMBIC: lines &= ~*bits; return 0;
    }
    return result;
}
