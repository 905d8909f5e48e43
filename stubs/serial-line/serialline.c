/*
 * Stand-in for a serial line's modem lines and parity, for running the program against a
 * pseudo-terminal (pty), which has neither. Loaded with LD_PRELOAD into the program and the
 * test host; see README.md for how it is built.
 *
 * ioctl: TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC that fail with ENOTTY succeed (TIOCMGET
 * reports no lines set). tcsetattr: EINVAL, which a pty gives for the parity it drops,
 * reports success. Nothing else changes.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *argument;

    if (!real_ioctl)
    {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    int result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
        {
            *(int *)argument = 0;
        }
        return 0;
    }
    return result;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);

    if (!real_tcsetattr)
    {
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    }
    int result = real_tcsetattr(fd, optional_actions, termios_p);
    if (result == -1 && errno == EINVAL)
    {
        return 0;
    }
    return result;
}
