/*
 * Stand-in for the three kernel32.dll functions that the tray's ServerProcessManager imports
 * (OpenProcess, QueryFullProcessImageName, CloseHandle), for Mono on Linux, where kernel32.dll
 * does not exist. The tray's LiveSoundRack.Server.exe.config maps kernel32.dll to this library.
 * A handle is the process id it was opened for. The image name of a Mono process is the .exe it
 * runs: the first argument of /proc/PID/cmdline that is not an option and ends in .exe, resolved
 * against /proc/PID/cwd; any other process gives /proc/PID/exe.
 */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

void *OpenProcess(uint32_t desired_access, int inherit_handle, int process_id)
{
    char path[64];
    struct stat info;
    int *handle;
    (void)desired_access;
    (void)inherit_handle;
    snprintf(path, sizeof path, "/proc/%d", process_id);
    if (process_id <= 0 || stat(path, &info) != 0)
        return NULL;
    handle = malloc(sizeof *handle);
    if (handle != NULL)
        *handle = process_id;
    return handle;
}

int CloseHandle(void *handle)
{
    if (handle == NULL)
        return 0;
    free(handle);
    return 1;
}

static int find_managed_executable(int process_id, char *result, size_t capacity)
{
    char path[64], arguments[8192], directory[PATH_MAX];
    size_t length, offset;
    FILE *file;
    ssize_t directory_length;
    snprintf(path, sizeof path, "/proc/%d/cmdline", process_id);
    file = fopen(path, "rb");
    if (file == NULL)
        return 0;
    length = fread(arguments, 1, sizeof arguments - 1, file);
    fclose(file);
    arguments[length] = '\0';
    for (offset = strlen(arguments) + 1; offset < length; offset += strlen(arguments + offset) + 1) {
        const char *argument = arguments + offset;
        size_t argument_length = strlen(argument);
        if (argument[0] == '-')
            continue;
        if (argument_length < 4 || strcasecmp(argument + argument_length - 4, ".exe") != 0)
            return 0;
        if (argument[0] == '/')
            return snprintf(result, capacity, "%s", argument) < (int)capacity;
        snprintf(path, sizeof path, "/proc/%d/cwd", process_id);
        directory_length = readlink(path, directory, sizeof directory - 1);
        if (directory_length <= 0)
            return 0;
        directory[directory_length] = '\0';
        return snprintf(result, capacity, "%s/%s", directory, argument) < (int)capacity;
    }
    return 0;
}

/* Writes the UTF-16 form of the UTF-8 path; size is the capacity in, the length written out. */
int QueryFullProcessImageName(void *handle, int flags, uint16_t *buffer, int *size)
{
    char path[64], image[PATH_MAX];
    const unsigned char *cursor;
    int written = 0;
    ssize_t length;
    (void)flags;
    if (handle == NULL || buffer == NULL || size == NULL)
        return 0;
    if (!find_managed_executable(*(int *)handle, image, sizeof image)) {
        snprintf(path, sizeof path, "/proc/%d/exe", *(int *)handle);
        length = readlink(path, image, sizeof image - 1);
        if (length <= 0)
            return 0;
        image[length] = '\0';
    }
    for (cursor = (const unsigned char *)image; *cursor != '\0';) {
        uint32_t code = *cursor++;
        int extra = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
        if (extra > 0)
            code &= 0x3F >> extra;
        while (extra-- > 0 && (*cursor & 0xC0) == 0x80)
            code = (code << 6) | (*cursor++ & 0x3F);
        if (written + (code > 0xFFFF ? 2 : 1) >= *size)
            return 0;
        if (code > 0xFFFF) {
            code -= 0x10000;
            buffer[written++] = (uint16_t)(0xD800 | (code >> 10));
            buffer[written++] = (uint16_t)(0xDC00 | (code & 0x3FF));
        } else {
            buffer[written++] = (uint16_t)code;
        }
    }
    buffer[written] = 0;
    *size = written;
    return 1;
}
