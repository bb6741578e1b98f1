// Stand-in for the modem lines of a USB-to-TTL cable, for trying the updater on a pseudo-terminal.
// Loaded with LD_PRELOAD into the mono process only: Mono's SerialPort sets DTR and RTS with
// TIOCMGET/TIOCMSET, which a pseudo-terminal refuses with ENOTTY. Here those modem-line ioctls
// succeed (reading all lines low) where the real call fails with ENOTTY; nothing else changes.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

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
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        // the pseudo-terminal has no modem lines: report them all low
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
