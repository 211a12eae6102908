/* Stand-in for EAPI_Library.dll, the embedded board's EAPI library, so that
 * RenneTec.ObsalinApi runs on a machine without the board. Initialization fails
 * when OBSALIN_EAPI_FAIL=1; the readings are plain board values. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EAPI_STATUS_SUCCESS 0x00000000u
#define EAPI_STATUS_NOT_INITIALIZED 0xFFFFFFFFu
#define EAPI_STATUS_UNSUPPORTED 0xFFFFFCFFu
#define EAPI_STATUS_ERROR 0xFFFFF0FFu

#define EAPI_ID_BACKLIGHT_1 0x00000000u
#define EAPI_ID_HWMON_CPU_TEMP 0x00020000u
#define EAPI_ID_HWMON_VOLTAGE_VBAT 0x00021008u
#define EAPI_ID_HWMON_VOLTAGE_12V 0x00021054u
#define EAPI_ID_HWMON_FAN_CPU 0x00022000u
#define EAPI_ID_HWMON_FAN_CPU2 0x00022008u

static int initialized;

uint32_t EApiLibInitialize(void)
{
    const char *v = getenv("OBSALIN_EAPI_FAIL");
    initialized = !(v && strcmp(v, "1") == 0);
    return initialized ? EAPI_STATUS_SUCCESS : EAPI_STATUS_ERROR;
}

uint32_t EApiLibUnInitialize(void)
{
    if (!initialized) return EAPI_STATUS_NOT_INITIALIZED;
    initialized = 0;
    return EAPI_STATUS_SUCCESS;
}

uint32_t EApiVgaGetBacklightBrightness(uint32_t id, uint32_t *value)
{
    if (!initialized) return EAPI_STATUS_NOT_INITIALIZED;
    if (id != EAPI_ID_BACKLIGHT_1) return EAPI_STATUS_UNSUPPORTED;
    *value = 128; /* 0..255 */
    return EAPI_STATUS_SUCCESS;
}

uint32_t EApiBoardGetValue(uint32_t id, uint32_t *value)
{
    if (!initialized) return EAPI_STATUS_NOT_INITIALIZED;
    switch (id) {
    case EAPI_ID_HWMON_CPU_TEMP: *value = 3232; return EAPI_STATUS_SUCCESS;    /* decikelvin */
    case EAPI_ID_HWMON_FAN_CPU: *value = 2400; return EAPI_STATUS_SUCCESS;     /* RPM */
    case EAPI_ID_HWMON_FAN_CPU2: *value = 1800; return EAPI_STATUS_SUCCESS;    /* RPM */
    case EAPI_ID_HWMON_VOLTAGE_12V: *value = 12100; return EAPI_STATUS_SUCCESS; /* mV */
    case EAPI_ID_HWMON_VOLTAGE_VBAT: *value = 3050; return EAPI_STATUS_SUCCESS; /* mV */
    default: return EAPI_STATUS_UNSUPPORTED;
    }
}
