/*
 * Stand-in for the Windows host: the few kernel32 functions that NativeMethods declares, over
 * plain files in the folder named by KERNEL32_STUB_DEVICES (read at each call). \\.\PhysicalDriveN
 * is the file PhysicalDriveN there, and its length is the drive's size; \\.\X: is the entry X, a
 * symbolic link to a PhysicalDriveN file for a removable volume on drive N, or anything else for a
 * fixed one. Errors are Win32 codes in errno, where Mono takes the last error from.
 */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define GENERIC_WRITE 0x40000000u
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_READY 21
#define ERROR_SECTOR_NOT_FOUND 27
#define ERROR_WRITE_FAULT 29
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

/*
 * Mono closes a SafeFileHandle through its own I/O layer, which reads the handle as a pointer to a
 * record of its own and leaves it alone where that memory is zeroed; so a handle points at a zeroed
 * block, and the stand-in's state follows it. Each handle is written by one thread at a time, and
 * writes use pwrite at the handle's own position, so drives can be written at once.
 */
typedef struct {
    char zeroed[256];
    int fd;
    off_t position;
    int drive;  /* the N of the PhysicalDriveN file, or -1 */
    int volume; /* 0 for A: to 25 for Z:, or -1 for a drive */
} handle_t;

static volatile char dismounted[26];

static int fail(int code)
{
    errno = code;
    return 0;
}

/* "\\.\PhysicalDrive1" gives <folder>/PhysicalDrive1, "\\.\E:" and "E:\" give <folder>/E. */
static void device_path(const uint16_t *name, char *path)
{
    const char *folder = getenv("KERNEL32_STUB_DEVICES");
    char device[64];
    size_t length = 0;

    if (name[0] == '\\' && name[1] == '\\' && name[2] == '.' && name[3] == '\\')
        name += 4;
    while (name[length] && name[length] != ':' && length < sizeof device - 1) {
        device[length] = (char)name[length];
        length++;
    }
    device[length] = '\0';
    snprintf(path, PATH_MAX, "%s/%s", folder ? folder : ".", device);
}

/* The N of the PhysicalDriveN file that path is, or links to; -1 where it is none. */
static int drive_number(const char *path)
{
    char target[PATH_MAX];
    ssize_t length = readlink(path, target, sizeof target - 1);
    const char *name;

    if (length < 0)
        strcpy(target, path);
    else
        target[length] = '\0';
    name = strrchr(target, '/') ? strrchr(target, '/') + 1 : target;
    return strncmp(name, "PhysicalDrive", 13) == 0 ? atoi(name + 13) : -1;
}

void *CreateFileW(const uint16_t *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                  uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    char path[PATH_MAX];
    const char *device;
    int fd;
    handle_t *handle;

    device_path(fileName, path);
    device = strrchr(path, '/') + 1;
    fd = open(path, desiredAccess & GENERIC_WRITE ? O_RDWR : O_RDONLY);
    if (fd < 0) {
        fail(errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED);
        return (void *)-1;
    }
    handle = calloc(1, sizeof *handle);
    handle->fd = fd;
    handle->drive = drive_number(path);
    handle->volume = device[0] && !device[1] ? (device[0] & ~0x20) - 'A' : -1; /* \\.\X: gives the entry X */
    return handle;
}

int WriteFile(handle_t *handle, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    struct stat status;
    ssize_t result;

    *written = 0;
    if (count % 512 != 0) /* a raw drive takes whole sectors only */
        return fail(ERROR_INVALID_PARAMETER);
    if (fstat(handle->fd, &status) != 0 || handle->position + count > status.st_size)
        return fail(ERROR_SECTOR_NOT_FOUND);
    if ((result = pwrite(handle->fd, buffer, count, handle->position)) < 0)
        return fail(errno == EBADF ? ERROR_ACCESS_DENIED : ERROR_WRITE_FAULT);
    handle->position += result;
    *written = (uint32_t)result;
    return 1;
}

int DeviceIoControl(handle_t *handle, uint32_t code, void *inBuffer, uint32_t inSize, void *outBuffer,
                    uint32_t outSize, uint32_t *returned, void *overlapped)
{
    struct stat status;
    int volume = handle->volume;

    *returned = 0;
    switch (code) {
    case 0x7405C: /* IOCTL_DISK_GET_LENGTH_INFO */
        if (outSize < 8)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        fstat(handle->fd, &status);
        *(int64_t *)outBuffer = status.st_size;
        *returned = 8;
        return 1;
    case 0x2D1080: /* IOCTL_STORAGE_GET_DEVICE_NUMBER: DeviceType, DeviceNumber, PartitionNumber */
        if (handle->drive < 0)
            return fail(ERROR_INVALID_FUNCTION);
        if (outSize < 12)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        ((uint32_t *)outBuffer)[0] = 7; /* FILE_DEVICE_DISK */
        ((uint32_t *)outBuffer)[1] = (uint32_t)handle->drive;
        ((uint32_t *)outBuffer)[2] = volume < 0 ? 0 : 1;
        *returned = 12;
        return 1;
    }
    if (volume < 0)
        return fail(ERROR_INVALID_FUNCTION);
    switch (code) {
    case 0x90018: /* FSCTL_LOCK_VOLUME: the stand-in never hears of a close, so it never refuses */
        return 1;
    case 0x9001C: /* FSCTL_UNLOCK_VOLUME */
        dismounted[volume] = 0;
        return 1;
    case 0x90020: /* FSCTL_DISMOUNT_VOLUME */
        dismounted[volume] = 1;
        return 1;
    case 0x90028: /* FSCTL_IS_VOLUME_MOUNTED */
        return dismounted[volume] ? fail(ERROR_NOT_READY) : 1;
    }
    return fail(ERROR_INVALID_FUNCTION);
}

uint32_t GetLogicalDrives(void)
{
    uint16_t root[] = { 'A', ':', '\\', 0 };
    char path[PATH_MAX];
    struct stat status;
    uint32_t result = 0;

    for (int i = 0; i < 26; i++, root[0]++) {
        device_path(root, path);
        if (lstat(path, &status) == 0)
            result |= 1u << i;
    }
    return result;
}

uint32_t GetDriveTypeW(const uint16_t *rootPathName)
{
    char path[PATH_MAX];
    struct stat status;

    device_path(rootPathName, path);
    if (lstat(path, &status) != 0)
        return 1; /* DRIVE_NO_ROOT_DIR */
    return S_ISLNK(status.st_mode) && drive_number(path) >= 0 ? 2 /* DRIVE_REMOVABLE */ : 3 /* DRIVE_FIXED */;
}
