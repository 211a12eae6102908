/* Stand-in for ObsalinVideoConfig.dll, the monitor's VCP (MCCS) access library,
 * so that RenneTec.ObsalinApi runs on a machine without the device. The screen
 * count comes from OBSALIN_SCREENS (default 1), as in the ObsalinMtApi stand-in. */
#include <stdint.h>
#include <stdlib.h>

#define STATUS_SUCCESS 0u
#define STATUS_ERROR 0xFFFFC001u

uint32_t ObsalinVideoGetVCPFeature(int nScreenIndex, uint8_t bVCPCode, uint32_t *currValue, uint32_t *maxValue)
{
    const char *v = getenv("OBSALIN_SCREENS");
    int screens = v ? atoi(v) : 1;
    if (nScreenIndex < 0 || nScreenIndex >= screens) return STATUS_ERROR;
    if (bVCPCode != 0xB4) return STATUS_ERROR;
    *currValue = 0x00010FA0; /* power: low 16 bits in hundredths of a watt */
    *maxValue = 0x0000FFFF;
    return STATUS_SUCCESS;
}
