/* Stand-in for the two functions of the Windows shell (shell32.dll) that UserModelID calls.
 * Built as libshell32.so beside TormeTor.exe, where Mono finds it for "shell32.dll".
 * It keeps this process's explicit AppUserModelID as a UTF-16 string. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)

static uint16_t *appId;

static uint16_t *copyId(const uint16_t *id)
{
    size_t n = 0;
    while (id[n]) n++;
    uint16_t *copy = malloc((n + 1) * sizeof *copy);
    if (copy) memcpy(copy, id, (n + 1) * sizeof *copy);
    return copy;
}

int32_t SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    uint16_t *copy = copyId(id);
    if (!copy) return E_FAIL;
    free(appId);
    appId = copy;
    return S_OK;
}

/* The caller frees the copy with Marshal.FreeCoTaskMem, which is free() under Mono. */
int32_t GetCurrentProcessExplicitAppUserModelID(uint16_t **id)
{
    *id = appId ? copyId(appId) : NULL;
    return *id ? S_OK : E_FAIL;
}
