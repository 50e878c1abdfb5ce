/* Stand-in for Windows' MCI (winmm.dll) and a sound device, so that NFC_test runs where neither
   can be had. Built into libwinmm.so beside NFC_test.exe. It keeps the aliases that "open" gives,
   and "play" prints the file it would play to standard error instead of sounding it. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_UNRECOGNIZED_COMMAND 261

static struct { char alias[64]; char file[512]; unsigned int id; } devices[32];
static unsigned int lastId;

static int find(const char *alias)
{
    for (int i = 0; i < 32; i++)
        if (devices[i].id && !strcmp(devices[i].alias, alias)) return i;
    return -1;
}

unsigned int mciGetDeviceIDA(const char *alias)
{
    int i = find(alias);
    return i < 0 ? 0 : devices[i].id;
}

uint32_t mciSendStringA(const char *command, char *ret, unsigned int retLength, void *callback)
{
    char verb[16] = "", alias[64] = "", file[512];
    const char *as = strstr(command, " alias ");
    if (sscanf(command, "open \"%511[^\"]\"", file) == 1 && as && sscanf(as, " alias %63s", alias) == 1) {
        for (char *p = file; *p; p++)
            if (*p == '\\') *p = '/';
        if (access(file, R_OK)) return MCIERR_FILE_NOT_FOUND;
        for (int i = 0; i < 32; i++)
            if (!devices[i].id) {
                strcpy(devices[i].alias, alias);
                strcpy(devices[i].file, file);
                devices[i].id = ++lastId;
                return 0;
            }
    }
    sscanf(command, "%15s %63s", verb, alias);
    if (!strcmp(command, "close all")) {
        memset(devices, 0, sizeof devices);
        return 0;
    }
    int i = find(alias);
    if (i < 0) return MCIERR_INVALID_DEVICE_NAME;
    if (!strcmp(verb, "play")) fprintf(stderr, "play %s\n", devices[i].file);
    else if (!strcmp(verb, "close")) devices[i].id = 0;
    else if (strcmp(verb, "seek")) return MCIERR_UNRECOGNIZED_COMMAND;
    return 0;
}
