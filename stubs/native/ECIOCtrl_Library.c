/* Stand-in for ECIOCtrl_Library.dll, the embedded controller's I/O library, so
 * that RenneTec.ObsalinApi runs on a machine without the board. Initialization
 * fails when OBSALIN_EAPI_FAIL=1; strings are UTF-8 (the default charset). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ECIO_STATUS_SUCCESS 0x00000000u
#define ECIO_STATUS_NOT_INITIALIZED 0xFFFFFFFFu
#define ECIO_STATUS_UNSUPPORTED 0xFFFFFCFFu
#define ECIO_STATUS_MORE_DATA 0xFFFFF6FFu
#define ECIO_STATUS_ERROR 0xFFFFF0FFu

#define ECIO_ID_PANEL_ON_TIME 0x090001u

static int initialized;

uint32_t EcIoInitialize(void)
{
    const char *v = getenv("OBSALIN_EAPI_FAIL");
    initialized = !(v && strcmp(v, "1") == 0);
    return initialized ? ECIO_STATUS_SUCCESS : ECIO_STATUS_ERROR;
}

uint32_t EcIoUnInitialize(void)
{
    if (!initialized) return ECIO_STATUS_NOT_INITIALIZED;
    initialized = 0;
    return ECIO_STATUS_SUCCESS;
}

/* *length is the buffer's size on entry and the string's size, terminator
 * included, on return. */
uint32_t EcIoGetString(uint32_t id, char *buffer, uint32_t *length)
{
    const char *value = "3:05"; /* panel on-time, days:hours */
    uint32_t needed = (uint32_t)strlen(value) + 1;
    if (!initialized) return ECIO_STATUS_NOT_INITIALIZED;
    if (id != ECIO_ID_PANEL_ON_TIME) return ECIO_STATUS_UNSUPPORTED;
    if (*length < needed) {
        *length = needed;
        return ECIO_STATUS_MORE_DATA;
    }
    memcpy(buffer, value, needed);
    *length = needed;
    return ECIO_STATUS_SUCCESS;
}
