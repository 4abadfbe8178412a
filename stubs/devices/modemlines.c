/*
 * Serial device stand-in, part of the serial printer (serial-printer.sh): a pseudo terminal has no
 * modem lines, so the modem-line ioctls that Mono's SerialPort makes (DtrEnable) fail there with
 * ENOTTY. Preloaded (LD_PRELOAD), this answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC where,
 * and only where, the real ioctl failed with ENOTTY: DTR and RTS keep what was set, CTS, DSR and
 * CD read high, as on a printer that is connected and on.
 * Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

static int output_lines = TIOCM_DTR | TIOCM_RTS;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	void *argument;
	int result;
	int *lines;

	va_start(args, request);
	argument = va_arg(args, void *);
	va_end(args);

	if (real_ioctl == NULL)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, argument);
	if (result != -1 || errno != ENOTTY)
		return result;

	lines = argument;
	switch (request) {
	case TIOCMGET:
		*lines = output_lines | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		return 0;
	case TIOCMSET:
		output_lines = *lines & (TIOCM_DTR | TIOCM_RTS);
		return 0;
	case TIOCMBIS:
		output_lines |= *lines & (TIOCM_DTR | TIOCM_RTS);
		return 0;
	case TIOCMBIC:
		output_lines &= ~*lines;
		return 0;
	default:
		return result;
	}
}
