/*
 * Stand-in for the Windows sign-in (credui.dll, advapi32.dll and kernel32.dll), which is not rebuilt
 * here: the credential prompt answers at once with the name of the user who runs the program, and
 * LogonUserW gives a local user's uid as the token and fails for a name that is no local user.
 * Strings are UTF-16, as the launcher declares them; the prompt's buffer is freed with free().
 */
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int CredUIPromptForWindowsCredentialsW(void *ui, int error, unsigned *package, void *input, unsigned inputSize,
                                       void **output, unsigned *length, int *save, unsigned flags)
{
    const char *name = getpwuid(getuid())->pw_name;
    size_t count = strlen(name) + 1;
    uint16_t *buffer = malloc(count * 2);
    for (size_t i = 0; i < count; i++)
        buffer[i] = (unsigned char)name[i];
    *output = buffer;
    *length = count * 2;
    return 0;
}

int CredUnPackAuthenticationBufferW(unsigned flags, uint16_t *input, unsigned length, uint16_t *user, unsigned *users,
                                    uint16_t *domain, unsigned *domains, uint16_t *password, unsigned *passwords)
{
    if (length / 2 > *users)
        return 0;
    memcpy(user, input, length);
    *users = length / 2;
    domain[0] = password[0] = 0;
    *domains = *passwords = 1;
    return 1;
}

int LogonUserW(const uint16_t *name, const uint16_t *domain, void *password, int type, int provider, intptr_t *token)
{
    char local[256];
    size_t i = 0;
    for (; name[i] && i < sizeof local - 1; i++)
        local[i] = (char)name[i];
    local[i] = 0;
    struct passwd *user = getpwnam(local);
    if (!user)
        return 0;
    *token = user->pw_uid;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
