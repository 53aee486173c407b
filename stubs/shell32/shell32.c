/*
 * Stand-in for the Windows shell (shell32.dll and user32.dll) on Linux, loaded by Mono through
 * Communications.dll.config. It gives what IconService and LocalFileSystemBrowser ask the shell
 * for: display names of special folders by CSIDL, the last part of a path, a file type name, no
 * icons (hIcon 0), and a failing SHGetKnownFolderPath so the caller's own Downloads path is used.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define E_FAIL ((int32_t)0x80004005)
#define SHGFI_DISPLAYNAME 0x200
#define SHGFI_TYPENAME 0x400
#define SHGFI_PIDL 0x8
#define FILE_ATTRIBUTE_DIRECTORY 0x10

typedef struct {
    void *hIcon;
    int32_t iIcon;
    uint32_t dwAttributes;
    char szDisplayName[260];
    char szTypeName[80];
} SHFILEINFO;

static const char *folder_name(int csidl)
{
    switch (csidl) {
    case 0: return "Desktop";
    case 5: return "Documents";
    case 13: return "Music";
    case 14: return "Videos";
    case 17: return "This PC";
    case 39: return "Pictures";
    default: return NULL;
    }
}

int32_t SHGetFolderLocation(void *hwnd, int32_t csidl, void *token, int32_t reserved, int32_t **pidl)
{
    *pidl = NULL;
    if (folder_name(csidl) == NULL)
        return E_FAIL;
    *pidl = malloc(sizeof(int32_t));
    **pidl = csidl;
    return 0;
}

void ILFree(void *pidl)
{
    free(pidl);
}

int32_t SHGetKnownFolderPath(const void *rfid, uint32_t flags, void *token, void **path)
{
    *path = NULL;
    return E_FAIL;
}

int32_t DestroyIcon(void *icon)
{
    return 1;
}

static void copy(char *to, size_t size, const char *from)
{
    strncpy(to, from, size - 1);
    to[size - 1] = 0;
}

/* The first argument is a PIDL from SHGetFolderLocation when SHGFI_PIDL is set, else a path. */
intptr_t SHGetFileInfo(const void *item, uint32_t attributes, SHFILEINFO *info, uint32_t size, uint32_t flags)
{
    memset(info, 0, sizeof(SHFILEINFO));
    if (flags & SHGFI_PIDL) {
        if (item == NULL || folder_name(*(const int32_t *)item) == NULL)
            return 0;
        copy(info->szDisplayName, sizeof(info->szDisplayName), folder_name(*(const int32_t *)item));
        return 1;
    }
    if (item == NULL)
        return 0;
    const char *path = item;
    size_t len = strlen(path);
    while (len > 1 && (path[len - 1] == '/' || path[len - 1] == '\\'))
        len--;
    size_t start = len;
    while (start > 0 && path[start - 1] != '/' && path[start - 1] != '\\')
        start--;
    if (flags & SHGFI_DISPLAYNAME) {
        size_t n = len - start < sizeof(info->szDisplayName) - 1 ? len - start : sizeof(info->szDisplayName) - 1;
        memcpy(info->szDisplayName, path + start, n);
        if (n == 0)
            copy(info->szDisplayName, sizeof(info->szDisplayName), path);
    }
    if (flags & SHGFI_TYPENAME) {
        const char *dot = NULL;
        for (size_t i = start; i < len; i++)
            if (path[i] == '.')
                dot = path + i;
        if (attributes & FILE_ATTRIBUTE_DIRECTORY) {
            copy(info->szTypeName, sizeof(info->szTypeName), "File folder");
        } else if (dot == NULL || dot + 1 >= path + len) {
            copy(info->szTypeName, sizeof(info->szTypeName), "File");
        } else {
            size_t i = 0;
            for (const char *c = dot + 1; c < path + len && i < 40; c++)
                info->szTypeName[i++] = (*c >= 'a' && *c <= 'z') ? *c - 32 : *c;
            copy(info->szTypeName + i, sizeof(info->szTypeName) - i, " File");
        }
    }
    return 1;
}
