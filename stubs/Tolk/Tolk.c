/* Stand-in for the Tolk screen-reader library: prints each spoken text and appends it to Tolk.log. */
#include <stdint.h>
#include <stdio.h>

static int loaded;

void Tolk_Load(void) { loaded = 1; }
void Tolk_Unload(void) { loaded = 0; }
_Bool Tolk_IsLoaded(void) { return loaded; }
_Bool Tolk_HasSpeech(void) { return loaded; }

/* The text arrives as UTF-16; it is written out as UTF-8. */
static void put_utf8(FILE *out, const uint16_t *text)
{
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) fputc(c, out);
        else if (c < 0x800) { fputc(0xC0 | c >> 6, out); fputc(0x80 | (c & 0x3F), out); }
        else if (c < 0x10000) { fputc(0xE0 | c >> 12, out); fputc(0x80 | (c >> 6 & 0x3F), out); fputc(0x80 | (c & 0x3F), out); }
        else { fputc(0xF0 | c >> 18, out); fputc(0x80 | (c >> 12 & 0x3F), out); fputc(0x80 | (c >> 6 & 0x3F), out); fputc(0x80 | (c & 0x3F), out); }
    }
}

_Bool Tolk_Output(const uint16_t *text, _Bool interrupt)
{
    (void)interrupt;
    fputs("[Tolk] ", stdout);
    put_utf8(stdout, text);
    fputc('\n', stdout);
    fflush(stdout);
    FILE *log = fopen("Tolk.log", "a");
    if (log) { put_utf8(log, text); fputc('\n', log); fclose(log); }
    return 1;
}
