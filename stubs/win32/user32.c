/*
 * Stand-in for the user32 calls that start a border drag of the borderless launcher window, for
 * Mono on Linux, which loads it as libuser32.so beside the exe. There is no Win32 window manager
 * here to hand the drag to, so each call only reports on stderr what it was asked.
 */
#include <stdint.h>
#include <stdio.h>

int ReleaseCapture(void) { fprintf(stderr, "user32 stand-in: ReleaseCapture()\n"); return 1; }

static intptr_t send(intptr_t window, int message, intptr_t w, intptr_t l)
{
    fprintf(stderr, "user32 stand-in: SendMessage(%#lx, %#x, %ld, %ld)\n", (long)window, message, (long)w, (long)l);
    return 0;
}
intptr_t SendMessage(intptr_t h, int m, intptr_t w, intptr_t l) { return send(h, m, w, l); }
intptr_t SendMessageA(intptr_t h, int m, intptr_t w, intptr_t l) { return send(h, m, w, l); }
intptr_t SendMessageW(intptr_t h, int m, intptr_t w, intptr_t l) { return send(h, m, w, l); }
