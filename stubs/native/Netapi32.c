/* Stand-in for Windows' Netapi32 and the messenger service behind NetMessageBufferSend: instead of
   showing the message on the recipient's computer, it writes "NET <recipient>: <text>" to the
   outbox (outbox.h). The strings come as UTF-16 and are written as UTF-8. */
#include <stdint.h>
#include "outbox.h"

#define NERR_NameNotFound 2273

static void put_utf16(FILE *out, const uint16_t *s, size_t count)
{
    for (size_t i = 0; i < count && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            fputc((int)c, out);
        } else if (c < 0x800) {
            fputc(0xC0 | (c >> 6), out);
            fputc(0x80 | (c & 0x3F), out);
        } else if (c < 0x10000) {
            fputc(0xE0 | (c >> 12), out);
            fputc(0x80 | ((c >> 6) & 0x3F), out);
            fputc(0x80 | (c & 0x3F), out);
        } else {
            fputc(0xF0 | (c >> 18), out);
            fputc(0x80 | ((c >> 12) & 0x3F), out);
            fputc(0x80 | ((c >> 6) & 0x3F), out);
            fputc(0x80 | (c & 0x3F), out);
        }
    }
}

/* buflen is the length of buf in bytes, its terminating null included. Returns 0 on success. */
int NetMessageBufferSend(const uint16_t *servername, const uint16_t *msgname,
                         const uint16_t *fromname, const uint16_t *buf, int buflen)
{
    (void)servername;
    (void)fromname;
    if (msgname == NULL || msgname[0] == 0)
        return NERR_NameNotFound;
    FILE *out = outbox_open();
    if (out == NULL)
        return 1;
    fputs("NET ", out);
    put_utf16(out, msgname, (size_t)-1);
    fputs(": ", out);
    put_utf16(out, buf, buflen > 0 ? (size_t)buflen / 2 : 0);
    fputc('\n', out);
    outbox_close(out);
    return 0;
}
