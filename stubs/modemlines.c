/* Stand-in modem-control lines for the stand-in radio's pseudo-terminal (not a real device driver).
 * A pty has no RTS/DTR, so Mono's SerialPort.Open fails on it with "Inappropriate ioctl for device".
 * Loaded into mono with LD_PRELOAD, this answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC as an idle line
 * when the real call fails with ENOTTY. The tests' PC clock comes from faketime, whose libfaketime 0.9.10 fails every
 * absolute CLOCK_MONOTONIC clock_nanosleep with EINVAL, on which Mono aborts: such sleeps go straight to the kernel.
 * Build: gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}

int clock_nanosleep(clockid_t clock, int flags, const struct timespec *request, struct timespec *remain)
{
    static int (*real)(clockid_t, int, const struct timespec *, struct timespec *);
    if (clock == CLOCK_MONOTONIC)
        return syscall(SYS_clock_nanosleep, clock, flags, request, remain) == 0 ? 0 : errno;
    if (!real)
        real = (int (*)(clockid_t, int, const struct timespec *, struct timespec *))dlsym(RTLD_NEXT, "clock_nanosleep");
    return real(clock, flags, request, remain);
}
