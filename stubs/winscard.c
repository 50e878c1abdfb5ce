/* Stand-in for the Windows smart-card service (winscard.dll), one NFC reader and the card on it,
   so that NFC_test runs where neither can be had. Built into libwinscard.so beside NFC_test.exe.
   The file named by NFC_CARD is the reader: NFC_CARD unset, no reader is listed; the file missing,
   the reader is unavailable; the file empty, no card; a hex card ID in it, that card is on it. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t LONG;
typedef uint32_t DWORD;

typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState, dwEventState, cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATE;

#define STATE_CHANGED 0x2u
#define STATE_UNAVAILABLE 0x8u
#define STATE_EMPTY 0x10u
#define STATE_PRESENT 0x20u

/* The card's ID bytes, and their count: -1 when the file is missing. */
static int card(unsigned char *id)
{
    FILE *f = fopen(getenv("NFC_CARD"), "r");
    unsigned int b;
    int n = 0;
    if (!f) return -1;
    while (n < 16 && fscanf(f, "%2x", &b) == 1) id[n++] = (unsigned char)b;
    fclose(f);
    return n;
}

static DWORD state(void)
{
    unsigned char id[16];
    int n = card(id);
    return n < 0 ? STATE_UNAVAILABLE : n == 0 ? STATE_EMPTY : STATE_PRESENT;
}

LONG SCardEstablishContext(DWORD scope, const void *r1, const void *r2, intptr_t *context)
{
    *context = 1;
    return 0;
}

LONG SCardListReadersA(intptr_t context, const char *groups, char *readers, DWORD *length)
{
    static const char names[] = "NFC Stand-in Reader 0\0";
    if (!getenv("NFC_CARD")) return (LONG)0x8010002E; /* SCARD_E_NO_READERS_AVAILABLE */
    if (readers && *length < sizeof names) return (LONG)0x80100008; /* SCARD_E_INSUFFICIENT_BUFFER */
    if (readers) memcpy(readers, names, sizeof names);
    *length = sizeof names;
    return 0;
}

LONG SCardGetStatusChangeA(intptr_t context, DWORD timeout, SCARD_READERSTATE *states, DWORD count)
{
    for (DWORD waited = 0;; waited += 100) {
        DWORD now = state();
        int changed = 0;
        for (DWORD i = 0; i < count; i++) {
            states[i].dwEventState = now;
            if (now != (states[i].dwCurrentState & ~STATE_CHANGED)) {
                states[i].dwEventState |= STATE_CHANGED;
                changed = 1;
            }
        }
        if (changed) return 0;
        if (waited >= timeout) return (LONG)0x8010000A; /* SCARD_E_TIMEOUT */
        usleep(100000);
    }
}

LONG SCardConnectA(intptr_t context, const char *reader, DWORD share, DWORD protocols, intptr_t *handle, DWORD *active)
{
    if (state() != STATE_PRESENT) return (LONG)0x8010000C; /* SCARD_E_NO_SMARTCARD */
    *handle = 1;
    *active = 2; /* T=1 */
    return 0;
}

/* Answers GET DATA (FF CA 00 00 00) with the card's ID and 90 00, anything else with 6D 00. */
LONG SCardTransmit(intptr_t handle, const void *sendPci, const unsigned char *send, DWORD sendLength,
                   void *recvPci, unsigned char *recv, DWORD *recvLength)
{
    static const unsigned char getData[] = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
    unsigned char id[16];
    int n = card(id);
    if (n <= 0) return (LONG)0x80100069; /* SCARD_W_REMOVED_CARD */
    if (*recvLength < (DWORD)n + 2) return (LONG)0x80100008;
    if (sendLength == sizeof getData && !memcmp(send, getData, sizeof getData)) {
        memcpy(recv, id, n);
        recv[n++] = 0x90;
    } else {
        n = 0;
        recv[n++] = 0x6D;
    }
    recv[n++] = 0x00;
    *recvLength = n;
    return 0;
}

LONG SCardDisconnect(intptr_t handle, DWORD disposition)
{
    return 0;
}
