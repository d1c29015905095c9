/*
 * Stand-in for the CP210x bridge's modem lines (DTR, RTS) in the tests, where the serial line is a
 * pseudo-terminal that has none. Preloaded into the test host: every ioctl() goes on to libc's, and
 * only where libc answers ENOTTY to TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC are the line bits kept
 * here instead.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*next)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);

	if (!next)
		next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = next(fd, request, arg);
	if (result != -1 || errno != ENOTTY)
		return result;

	int *bits = arg;
	switch (request)
	{
	case TIOCMGET: *bits = lines; break;
	case TIOCMSET: lines = *bits; break;
	case TIOCMBIS: lines |= *bits; break;
	case TIOCMBIC: lines &= ~*bits; break;
	default: return result;
	}
	return 0;
}
