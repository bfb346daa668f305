/*
 * Stand-in for Windows' Netapi32.dll: only NetUserEnum (level 0) and NetApiBufferFree, which
 * User.GetLocalUsers calls. Built as libNetapi32.so beside the assembly, where Mono finds it.
 * The login accounts of this machine are the /etc/passwd entries whose shell lets them log in.
 * Level 0 is an array of USER_INFO_0 (one pointer to a UTF-16 name each) followed by the names,
 * all in one buffer that NetApiBufferFree releases.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <pwd.h>

#define NERR_Success 0
#define ERROR_INVALID_LEVEL 124
#define ERROR_NOT_ENOUGH_MEMORY 8

static int can_log_in(const struct passwd *pw)
{
    const char *shell = pw->pw_shell;
    return shell != NULL && shell[0] != '\0' && strstr(shell, "nologin") == NULL && strstr(shell, "/false") == NULL
        && strcmp(shell, "/bin/sync") != 0;
}

int NetUserEnum(const uint16_t *servername, int level, int filter, void **bufptr, int prefmaxlen,
                int *entriesread, int *totalentries, int *resume_handle)
{
    struct passwd *pw;
    size_t count = 0, chars = 0, i;
    (void)servername; (void)filter; (void)prefmaxlen;

    *bufptr = NULL;
    *entriesread = *totalentries = 0;
    if (resume_handle != NULL)
        *resume_handle = 0;
    if (level != 0)
        return ERROR_INVALID_LEVEL;

    setpwent();
    while ((pw = getpwent()) != NULL) {
        if (can_log_in(pw)) {
            count++;
            chars += strlen(pw->pw_name) + 1;
        }
    }

    uint16_t **names = malloc(count * sizeof(uint16_t *) + chars * sizeof(uint16_t));
    if (names == NULL) {
        endpwent();
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    uint16_t *text = (uint16_t *)(names + count);

    setpwent();
    for (i = 0; i < count && (pw = getpwent()) != NULL;) {
        if (!can_log_in(pw))
            continue;
        names[i++] = text;
        for (const unsigned char *c = (const unsigned char *)pw->pw_name; *c; c++)
            *text++ = *c;
        *text++ = 0;
    }
    endpwent();

    *bufptr = names;
    *entriesread = *totalentries = (int)i;
    return NERR_Success;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
