/* Stand-in for ObsalinMtApi.dll, the monitor and touch device library, so that
 * RenneTec.ObsalinApi runs on a machine without the device. It answers plain
 * device values; the screen count comes from OBSALIN_SCREENS (default 1) and
 * emulation mode from OBSALIN_EMULATION=1. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define STATUS_SUCCESS 0u
#define STATUS_ERROR 0xFFFFC001u
#define MAX_SCREENS 16

typedef struct { int32_t row_index, col_index, rows, cols, orient; } SPAN_MODE;

typedef struct {
    void *hMonitor;
    int32_t nMonitorIndex;
    int32_t nObsalinMonitorNumber;
    int32_t isPrimary;
    int32_t x, y, width, height;
    uint16_t scale;
    uint32_t orientation;
    uint8_t edid[1024];
    uint8_t edid_edid_manufature[4];
    uint8_t edid_display_name[64];
    uint32_t edid_numeric_sn;
    int32_t edid_mon_size;
    uint16_t edid_prod_code;
    uint16_t edid_make_year;
    uint16_t edid_make_week;
    char szDeviceID[520];
    char szDeviceName[520];
    char szDeviceString[520];
    SPAN_MODE span_mode;
    uint32_t dwPhysicalMonitors;
    void *physicalMonitor;
} MONITOR;

static uint64_t touch_counts[MAX_SCREENS];

int ObsalinGetScreenCount(void)
{
    const char *v = getenv("OBSALIN_SCREENS");
    int n = v ? atoi(v) : 1;
    return n < 0 ? 0 : (n > MAX_SCREENS ? MAX_SCREENS : n);
}

static int valid_screen(int i) { return i >= 0 && i < ObsalinGetScreenCount(); }

uint64_t ObsalinGetPhysicalTouchCount(int nScreenIndex)
{
    return valid_screen(nScreenIndex) ? touch_counts[nScreenIndex] : 0;
}

int32_t ObsalinSetPhysicalTouchCount(int nScreenIndex, uint64_t ullCount)
{
    if (!valid_screen(nScreenIndex)) return 0;
    touch_counts[nScreenIndex] = ullCount;
    return 1;
}

int32_t ObsalinIsEmulationMode(int nScreenIndex)
{
    const char *v = getenv("OBSALIN_EMULATION");
    return valid_screen(nScreenIndex) && v && strcmp(v, "1") == 0;
}

int32_t ObsalinGetMonitorByScreenIndex(int nScreenIndex, MONITOR *m)
{
    if (!valid_screen(nScreenIndex)) return 0;
    memset(m, 0, sizeof *m);
    memcpy(m->edid_edid_manufature, "OBS", 3);
    m->edid_mon_size = 546; /* millimetres */
    m->edid_make_year = 2023;
    m->edid_make_week = 14;
    return 1;
}

uint32_t ObsalinVideoGetBrightness(int nScreenIndex, uint32_t *pdwBrightness)
{
    if (!valid_screen(nScreenIndex)) return STATUS_ERROR;
    *pdwBrightness = 80;
    return STATUS_SUCCESS;
}

uint32_t ObsalinVideoGetOnTime(int nScreenIndex, uint32_t *pwTotalOnTime, uint32_t *pwBackLightOnTime)
{
    if (!valid_screen(nScreenIndex)) return STATUS_ERROR;
    *pwTotalOnTime = 475;
    *pwBackLightOnTime = 425;
    return STATUS_SUCCESS;
}

uint32_t ObsalinVideoGetFirmwareVersion(int nScreenIndex, uint8_t *pVersion, uint8_t *pRevision)
{
    if (!valid_screen(nScreenIndex)) return STATUS_ERROR;
    *pVersion = 2;
    *pRevision = 7;
    return STATUS_SUCCESS;
}

/* Writes a NUL-terminated UTF-16 string (LPWStr) into at most cap units. */
static void put_utf16(uint16_t *dst, size_t cap, const char *src)
{
    size_t i = 0;
    if (cap == 0) return;
    for (; src[i] && i + 1 < cap; ++i) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}

uint32_t ObsalinGetUsbDeviceList(uint16_t *szUsbList, int nBufSizeInBytes)
{
    put_utf16(szUsbList, (size_t)nBufSizeInBytes / 2,
              "USB\\VID_04E7&PID_0020&REV_0100,USB\\VID_046D&PID_C52B&REV_1211&MI_00");
    return STATUS_SUCCESS;
}

int32_t ObsalinGetMtDriverVersion(uint16_t *ver)
{
    put_utf16(ver, 32, "7.1.2.3");
    return 1;
}

static uint32_t put_ansi(uint8_t *dst, int cap, const char *src)
{
    if (cap <= 0) return STATUS_ERROR;
    strncpy((char *)dst, src, (size_t)cap - 1);
    dst[cap - 1] = 0;
    return STATUS_SUCCESS;
}

uint32_t ObsalinVideoGetDisplayNamesByEdid(uint8_t *pszDisplayName, int nBufLenInBytes)
{
    if (ObsalinGetScreenCount() == 0) return STATUS_ERROR;
    return put_ansi(pszDisplayName, nBufLenInBytes, "OB2201L");
}

uint32_t ObsalinVideoGetPN(int nScreenIndex, uint8_t *pszPartNumber, int nCharCount)
{
    if (!valid_screen(nScreenIndex)) return STATUS_ERROR;
    return put_ansi(pszPartNumber, nCharCount, "E123456");
}

uint32_t ObsalinVideoGetSN(int nScreenIndex, uint8_t *pszSN, int nCharCount)
{
    char sn[16];
    if (!valid_screen(nScreenIndex)) return STATUS_ERROR;
    strcpy(sn, "M2304SN0000");
    sn[10] = (char)('0' + nScreenIndex % 10);
    return put_ansi(pszSN, nCharCount, sn);
}

uint32_t ObsalinVideoGetHumidity(int nScreenIndex, uint32_t *pnHumidity)
{
    if (!valid_screen(nScreenIndex)) return STATUS_ERROR;
    *pnHumidity = 35;
    return STATUS_SUCCESS;
}
