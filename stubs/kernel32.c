/*
 * Stand-in for Windows' kernel32, built into libkernel32.so when not on Windows, so that
 * RawSource's kernel32 imports (Native.cs) open, size and read image files and devices here.
 * Only the four calls Native declares; a failed call returns false or -1 with errno set, which
 * the runtime hands to Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define DISK_GET_LENGTH_INFO 0x0007405Cu
#define ALLOW_EXTENDED_DASD_IO 0x00090083u

/* The layout of System.Threading.NativeOverlapped. */
typedef struct { intptr_t internal_low, internal_high; uint32_t offset_low, offset_high; void *event; } overlapped;

/* UTF-16 path to UTF-8; "\\.\NAME" is the device /dev/NAME. */
intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *sec, uint32_t disp, uint32_t flags, void *tmpl)
{
    size_t n = 0;
    while (name[n]) n++;
    char *path = malloc(n * 3 + 8), *p = path;
    if (!path) { errno = ENOMEM; return -1; }
    size_t i = 0;
    if (n >= 4 && name[0] == '\\' && name[1] == '\\' && name[2] == '.' && name[3] == '\\') { strcpy(p, "/dev/"); p += 5; i = 4; }
    for (; i < n; i++)
    {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    int err = errno;
    free(path);
    errno = err;
    return fd;
}

/* Reads n bytes at the overlapped offset; a short read fails with EIO. */
int32_t ReadFile(intptr_t h, uint8_t *buf, int32_t n, int32_t *read, overlapped *ov)
{
    off_t pos = (off_t)((uint64_t)ov->offset_high << 32 | ov->offset_low);
    int32_t done = 0;
    while (done < n)
    {
        ssize_t r = pread((int)h, buf + done, (size_t)(n - done), pos + done);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        done += (int32_t)r;
    }
    *read = done;
    if (done == n) return 1;
    if (errno == 0) errno = EIO;
    return 0;
}

int32_t GetFileSizeEx(intptr_t h, int64_t *size)
{
    struct stat st;
    if (fstat((int)h, &st) != 0) return 0;
    *size = st.st_size;
    return 1;
}

/* The disk length is where a seek to the end lands, which on a block device is its size. */
int32_t DeviceIoControl(intptr_t h, uint32_t code, void *in, int32_t in_len, void *out, int32_t out_len, int32_t *ret, void *ov)
{
    *ret = 0;
    if (code == ALLOW_EXTENDED_DASD_IO) return 1;
    if (code != DISK_GET_LENGTH_INFO || out_len < 8) { errno = EINVAL; return 0; }
    off_t len = lseek((int)h, 0, SEEK_END);
    if (len < 0) return 0;
    *(int64_t *)out = len;
    *ret = 8;
    return 1;
}
