/* Stands in for GetSKSB.dll, the tax-disk detection library that CallDT and DeviceHelper call.
   Answers from the state file named by DALVORA_TAXDISK (see state.h), read at each call; no file means
   no disk plugged in. Keys: type, sn<type> (serials of that disk type), driver (bits: 1 tax-control
   driver, 2 invoicing-disk driver), count (three digits "rzp kpp bb": certification/invoicing disks,
   protocol keys, tax-reporting disks), hid (one line per HID device path, repeatable). */
#include "state.h"

#define ENV "DALVORA_TAXDISK"
static char sn[4096], count[64], hid[65536];

int GetSKSBType(void)
{
    char v[64];
    return state_get(ENV, "type", 0, v, sizeof v) ? atoi(v) : 0;
}

char *GetSKSBSN(int type)
{
    char key[32];
    snprintf(key, sizeof key, "sn%d", type);
    if (!state_get(ENV, key, 0, sn, sizeof sn)) sn[0] = 0;
    return sn;
}

int GetSKSBDriver(void)
{
    char v[64];
    return state_get(ENV, "driver", 0, v, sizeof v) ? atoi(v) : 0;
}

char *GetSKSBCount(void)
{
    if (!state_get(ENV, "count", 0, count, sizeof count)) strcpy(count, "000");
    return count;
}

char *GetHIDDevices(void)
{
    char line[4096];
    int i;
    hid[0] = 0;
    for (i = 0; state_get(ENV, "hid", i, line, sizeof line); i++) {
        if (i) strncat(hid, "\r\n", sizeof hid - strlen(hid) - 1);
        strncat(hid, line, sizeof hid - strlen(hid) - 1);
    }
    return hid;
}
