/* Stand-in for a serial line's modem control lines, preloaded (LD_PRELOAD) into the agent: a pseudo-
   terminal refuses the DTR/RTS ioctls that Mono's SerialPort.Open makes, so those four succeed here. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl) real_ioctl = dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result < 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)argument = TIOCM_DTR | TIOCM_RTS;
        return 0;
    }
    return result;
}
