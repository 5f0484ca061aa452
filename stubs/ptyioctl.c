/*
 * Stand-in for a serial port's modem-control lines on a pseudo-terminal. Mono's SerialPort
 * sets RTS and DTR with the TIOCMGET and TIOCMSET ioctls, which a pty refuses, so
 * SerialPort.Open fails on one. Preloaded (LD_PRELOAD), this answers just those requests, when
 * the real call fails on a terminal, from lines it keeps itself; every other call is passed on.
 * Build: gcc -shared -fPIC -o stubs/libptyioctl.so stubs/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    int error = errno;
    if (result == -1 && (error == ENOTTY || error == EINVAL) && isatty(fd)) {
        switch (request) {
        case TIOCMGET: *(int *)arg = modem_lines; return 0;
        case TIOCMSET: modem_lines = *(int *)arg; return 0;
        }
    }
    errno = error;
    return result;
}
