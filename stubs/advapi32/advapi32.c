/*
 * Stand-in for the Windows advapi32 calls that the designer app makes (WindowsAccountVault.cs,
 * WindowsOfflineLicence.cs): this machine has no Credential Manager and no registry. Nothing
 * stored is ever found, writes and deletes succeed, and registry values are not found, so the
 * app has no saved sign-in, no device id and no offline licence. Not part of the product.
 */
#include <stdint.h>
#include <stdlib.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR; /* UTF-16, as the callers marshal CharSet.Unicode strings */

#define ERROR_FILE_NOT_FOUND 2

/* A credential store that keeps nothing: the write is accepted and dropped. */
BOOL CredWriteW(const void *credential, DWORD flags)
{
    (void)credential; (void)flags;
    return 1;
}

/* Nothing is stored, so every read finds nothing and hands out no buffer. */
BOOL CredReadW(const WCHAR *target, DWORD type, DWORD flags, void **credential)
{
    (void)target; (void)type; (void)flags;
    *credential = NULL;
    return 0;
}

BOOL CredDeleteW(const WCHAR *target, DWORD type, DWORD flags)
{
    (void)target; (void)type; (void)flags;
    return 1;
}

/* Releases a buffer from CredReadW; this store never hands one out, so it is always NULL. */
void CredFree(void *buffer)
{
    free(buffer);
}

/* There is no registry: every value is not found and nothing is written to the caller. */
int32_t RegGetValueW(void *key, const WCHAR *subkey, const WCHAR *value, DWORD flags, DWORD *type,
                     void *data, DWORD *size)
{
    (void)key; (void)subkey; (void)value; (void)flags; (void)data; (void)size;
    *type = 0;
    return ERROR_FILE_NOT_FOUND;
}
