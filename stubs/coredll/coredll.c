/* Stand-in for coredll, the Windows CE system library: only the functions that src/ calls.
 *
 * The registry is a working replacement on folders and files: a key is a folder, a value a file
 * holding the raw bytes written. The base folder is $COREDLL_REGISTRY, else "registry" in the
 * current directory; the roots HKCR, HKCU, HKLM and HKU are its sub-folders.
 * The tray, icon, window and clock calls are plain stand-ins for the device: SetSystemTime
 * leaves this machine's clock alone and prints the time it was given.
 * Strings come in as UTF-16, as on the device. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define MAX_KEYS 256

static char *keys[MAX_KEYS]; /* open handles: index into this table */

/* Appends a UTF-16 string to out as UTF-8, with '\' turned into '/'. */
static void append(char *out, size_t size, const uint16_t *s)
{
    size_t n = strlen(out);
    for (; s && *s && n + 4 < size; s++) {
        uint16_t c = *s == '\\' ? '/' : *s;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* The folder of a root key or an open handle followed by a sub-key, or 0 for neither. */
static int key_path(uint32_t hKey, const uint16_t *lpSubKey, char *out, size_t size)
{
    static const char *roots[] = { "HKCR", "HKCU", "HKLM", "HKU" };
    const char *base = getenv("COREDLL_REGISTRY");
    if (hKey >= 0x80000000u && hKey <= 0x80000003u)
        snprintf(out, size, "%s/%s/", base ? base : "registry", roots[hKey - 0x80000000u]);
    else if (hKey < MAX_KEYS && keys[hKey])
        snprintf(out, size, "%s/", keys[hKey]);
    else
        return 0;
    append(out, size, lpSubKey);
    return 1;
}

static uint32_t new_handle(const char *path)
{
    for (uint32_t h = 1; h < MAX_KEYS; h++)
        if (!keys[h]) {
            keys[h] = strdup(path);
            return h;
        }
    return 0;
}

static int is_folder(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

int RegOpenKeyEx(uint32_t hKey, const uint16_t *lpSubKey, uint32_t ulOptions, uint32_t samDesired,
                 uint32_t *phkResult)
{
    char path[4096];
    if (!key_path(hKey, lpSubKey, path, sizeof path) || !is_folder(path))
        return ERROR_FILE_NOT_FOUND;
    *phkResult = new_handle(path);
    return 0;
}

int RegCreateKeyEx(uint32_t hKey, const uint16_t *lpSubKey, int Reserved, const uint16_t *lpClass,
                   int dwOptions, int samDesired, int lpSecurityAttributes, uint32_t *phkResult,
                   int lpdwDisposition)
{
    char path[4096];
    if (!key_path(hKey, lpSubKey, path, sizeof path))
        return ERROR_FILE_NOT_FOUND;
    for (char *p = path + 1; ; p++) { /* create the key with its parents */
        if (*p == '/' || *p == 0) {
            char c = *p;
            *p = 0;
            mkdir(path, 0755);
            *p = c;
            if (c == 0)
                break;
        }
    }
    if (!is_folder(path))
        return ERROR_FILE_NOT_FOUND;
    *phkResult = new_handle(path);
    return 0;
}

int RegCloseKey(uint32_t hKey)
{
    if (hKey < MAX_KEYS && keys[hKey]) {
        free(keys[hKey]);
        keys[hKey] = 0;
    }
    return 0;
}

int RegQueryValueEx(uint32_t hKey, const uint16_t *lpValueName, int lpReserved, uint32_t *lpType,
                    void *lpData, int *lpcbData)
{
    char path[4096];
    FILE *f;
    if (!key_path(hKey, lpValueName, path, sizeof path) || !(f = fopen(path, "rb")))
        return ERROR_FILE_NOT_FOUND;
    *lpcbData = (int)fread(lpData, 1, (size_t)*lpcbData, f);
    fclose(f);
    return 0;
}

int RegSetValueEx(uint32_t hKey, const uint16_t *lpValueName, int Reserved, uint32_t dwType,
                  const void *lpData, int cbData)
{
    char path[4096];
    FILE *f;
    if (!key_path(hKey, lpValueName, path, sizeof path) || !(f = fopen(path, "wb")))
        return ERROR_FILE_NOT_FOUND;
    fwrite(lpData, 1, (size_t)cbData, f);
    fclose(f);
    return 0;
}

/* Plain stand-ins for the device's shell and windows. */
int Shell_NotifyIcon(int dwMessage, void *pnid)
{
    return 1;
}

void *ExtractIconEx(const uint16_t *lpszFile, int nIconIndex, int hiconLarge, void **hIcon,
                    uint32_t nIcons)
{
    return 0;
}

void *FindWindow(const uint16_t *lpClassName, const uint16_t *lpWindowName)
{
    return 0;
}

int SetForegroundWindow(void *hWnd)
{
    return 0;
}

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

uint32_t SetSystemTime(const SYSTEMTIME *t)
{
    printf("SetSystemTime %04d-%02d-%02d %02d:%02d:%02d\n", t->wYear, t->wMonth, t->wDay, t->wHour,
           t->wMinute, t->wSecond);
    fflush(stdout);
    return 1;
}
