/* Stand-in for the NVDA controller client (nvdaControllerClient64.dll): speech becomes
   "NVDA: <text>" lines on standard output, UTF-8. Strings are UTF-16 as the plug-in marshals them. */
#include <stdio.h>
#include <stdint.h>

static void put_utf8(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xC0 | c >> 6); putchar(0x80 | (c & 63)); }
        else if (c < 0x10000) { putchar(0xE0 | c >> 12); putchar(0x80 | (c >> 6 & 63)); putchar(0x80 | (c & 63)); }
        else { putchar(0xF0 | c >> 18); putchar(0x80 | (c >> 12 & 63)); putchar(0x80 | (c >> 6 & 63)); putchar(0x80 | (c & 63)); }
    }
}

int nvdaController_testIfRunning(void) { return 0; }
int nvdaController_cancelSpeech(void) { return 0; }
int nvdaController_speakText(const uint16_t *text)
{
    fputs("NVDA: ", stdout); put_utf8(text); putchar('\n'); fflush(stdout);
    return 0;
}
