/* UTF-16 text, as Windows APIs take it, turned into UTF-8 for Linux; shared by the stand-ins. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t wchar16;

/* Returns a new UTF-8 copy of s, which the caller frees. */
static char *a_utf8(const wchar16 *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *r = malloc(n * 3 + 1), *d = r;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *d++ = c;
        } else if (c < 0x800) {
            *d++ = 0xC0 | c >> 6;
            *d++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *d++ = 0xE0 | c >> 12;
            *d++ = 0x80 | (c >> 6 & 0x3F);
            *d++ = 0x80 | (c & 0x3F);
        } else {
            *d++ = 0xF0 | c >> 18;
            *d++ = 0x80 | (c >> 12 & 0x3F);
            *d++ = 0x80 | (c >> 6 & 0x3F);
            *d++ = 0x80 | (c & 0x3F);
        }
    }
    *d = 0;
    return r;
}
