/* Stand-in for the unit's vfat driver for the USB stick: this machine's kernel has no vfat, so the stick stand-in
   (stubs/usb/stick) is an ext2 image on a loop device linked as /dev/sda1. Mapped over libc's mount() for Mono by
   stubs/run (MONO_CONFIG, a dllentry): a "vfat" mount that the kernel refuses (ENODEV) is tried again as ext2.
   Build: gcc -shared -fPIC -o usbmount.so usbmount.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <string.h>

int mount(const char *source, const char *target, const char *type, unsigned long flags, const void *data)
{
	static int (*real_mount)(const char *, const char *, const char *, unsigned long, const void *);
	if (!real_mount)
		real_mount = (int (*)(const char *, const char *, const char *, unsigned long, const void *))dlsym(RTLD_NEXT, "mount");
	int result = real_mount(source, target, type, flags, data);
	if (result < 0 && errno == ENODEV && type && strcmp(type, "vfat") == 0)
		result = real_mount(source, target, "ext2", flags, data);
	return result;
}
