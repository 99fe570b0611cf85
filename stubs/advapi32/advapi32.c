/* A stand-in for Windows' advapi32.dll logon (LogonUserA): Mono loads this library in advapi32.dll's place.
 * It checks domain, user and password against the credentials file named by NTLM_USER_FILE (lines
 * DOMAIN:user:password, the file the SQL Server stand-in's Windows login uses) and hands back the
 * process's own uid as the token, which Mono's WindowsIdentity.Impersonate takes. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_LOGON_FAILURE 1326

static int account_listed(const char *domain, const char *user, const char *password)
{
    const char *path = getenv("NTLM_USER_FILE");
    FILE *file = path == NULL ? NULL : fopen(path, "r");
    char line[1024];
    int found = 0;

    if (file == NULL)
    {
        return 0;
    }

    while (!found && fgets(line, sizeof line, file) != NULL)
    {
        char *user_start = strchr(line, ':');
        char *password_start = user_start == NULL ? NULL : strchr(user_start + 1, ':');

        if (password_start == NULL)
        {
            continue;
        }

        *user_start++ = '\0';
        *password_start++ = '\0';
        password_start[strcspn(password_start, "\r\n")] = '\0';

        /* Windows compares account names without case, passwords with case. */
        found = strcasecmp(line, domain == NULL ? "" : domain) == 0
            && strcasecmp(user_start, user == NULL ? "" : user) == 0
            && strcmp(password_start, password == NULL ? "" : password) == 0;
    }

    fclose(file);
    return found;
}

int LogonUserA(const char *user, const char *domain, const char *password, int logon_type, int logon_provider, void **token)
{
    *token = NULL;

    if (!account_listed(domain, user, password))
    {
        /* Mono's Marshal.GetLastWin32Error reads errno after a SetLastError call. */
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }

    *token = (void *)(intptr_t)getuid();
    return 1;
}
