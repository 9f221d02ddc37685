/* Replaces setupapi.dll: the device list of CustomAction.IsDeviceConnected, read from sysfs.
   The devices present are the entries of $USB_DEVICES_DIR, or /sys/bus/usb/devices when it is unset.
   Errors reach Marshal.GetLastWin32Error through errno, which Mono reads as the last error. */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_ELEMENT_NOT_FOUND 1168
#define DEVPROP_TYPE_STRING_LIST 0x2012

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid;
typedef struct { uint32_t cbSize; guid classGuid; uint32_t devInst; void *reserved; } sp_devinfo_data;
typedef struct { guid fmtid; uint32_t pid; } devpropkey;
typedef struct { char *dir; struct dirent **entries; int count; } device_list;

static const devpropkey hardware_ids = {
    { 0xa45c254e, 0xdf1c, 0x4efd, { 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0 } }, 3 };

/* An unreadable device folder fails the class-devices call and each call on its handle. */
#define INVALID_HANDLE_VALUE ((device_list *)-1)
static int invalid(device_list *list) { return list == INVALID_HANDLE_VALUE && (errno = ERROR_INVALID_HANDLE); }

static int not_dot(const struct dirent *e) { return e->d_name[0] != '.'; }

void *SetupDiGetClassDevsW(const guid *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    const char *dir = getenv("USB_DEVICES_DIR");
    device_list *list = calloc(1, sizeof(device_list));
    list->dir = strdup(dir ? dir : "/sys/bus/usb/devices");
    list->count = scandir(list->dir, &list->entries, not_dot, alphasort);
    if (list->count < 0) {
        free(list->dir);
        free(list);
        return INVALID_HANDLE_VALUE;
    }
    errno = 0;
    return list;
}

int SetupDiDestroyDeviceInfoList(device_list *list)
{
    if (invalid(list)) return 0;
    for (int i = 0; i < list->count; i++) free(list->entries[i]);
    free(list->entries);
    free(list->dir);
    free(list);
    errno = 0;
    return 1;
}

int SetupDiEnumDeviceInfo(device_list *list, uint32_t index, sp_devinfo_data *data)
{
    if (invalid(list)) return 0;
    if (index >= (uint32_t)list->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    memset(&data->classGuid, 0, sizeof(guid));
    data->devInst = index;
    data->reserved = NULL;
    errno = 0;
    return 1;
}

/* Reads one sysfs attribute of the device, such as idVendor, as upper-case text. */
static int read_attribute(device_list *list, uint32_t index, const char *name, char *value, int size)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s/%s", list->dir, list->entries[index]->d_name, name);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int ok = fgets(value, size, f) != NULL;
    fclose(f);
    for (char *c = value; ok && *c; c++)
        *c = *c == '\n' ? 0 : toupper((unsigned char)*c);
    return ok;
}

int SetupDiGetDevicePropertyW(device_list *list, const sp_devinfo_data *data, const devpropkey *key,
                              uint64_t *type, uint8_t *buffer, uint32_t size, uint32_t *requiredSize, uint32_t flags)
{
    char vendor[16], product[16], revision[16], ids[128];
    *requiredSize = 0;
    if (invalid(list)) return 0;
    if (memcmp(key, &hardware_ids, sizeof(devpropkey)) || data->devInst >= (uint32_t)list->count
        || !read_attribute(list, data->devInst, "idVendor", vendor, sizeof vendor)
        || !read_attribute(list, data->devInst, "idProduct", product, sizeof product)
        || !read_attribute(list, data->devInst, "bcdDevice", revision, sizeof revision)) {
        errno = ERROR_ELEMENT_NOT_FOUND;
        return 0;
    }
    /* Windows lists the most specific ID first; each ID ends in NUL, and one more NUL ends the list. */
    int length = snprintf(ids, sizeof ids, "USB\\VID_%s&PID_%s&REV_%s%cUSB\\VID_%s&PID_%s%c",
                          vendor, product, revision, 0, vendor, product, 0) + 1;
    *type = DEVPROP_TYPE_STRING_LIST;
    *requiredSize = length * 2;
    if (size < *requiredSize) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    for (int i = 0; i < length; i++) {
        buffer[2 * i] = (uint8_t)ids[i];
        buffer[2 * i + 1] = 0;
    }
    errno = 0;
    return 1;
}
