/* Stand-in for the unit's UART control lines (DTR, RTS...): preloaded into Mono (LD_PRELOAD) so that SerialPort can
   open a pseudo-terminal, which refuses TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC (ENOTTY). Those requests on a
   pseudo-terminal are answered here from the line bits kept in a static; every other call goes on to libc.
   Build: gcc -shared -fPIC -o ttyctl.so ttyctl.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = real_ioctl(fd, request, arg);
	struct stat st;
	if (result < 0 && errno == ENOTTY && arg
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
		&& fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) {
		int bits = *(int *)arg;
		if (request == TIOCMGET) *(int *)arg = lines;
		else if (request == TIOCMSET) lines = bits;
		else if (request == TIOCMBIS) lines |= bits;
		else lines &= ~bits;
		return 0;
	}
	return result;
}
