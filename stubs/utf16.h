/* Part of the native stand-ins for Windows (kernel32.c, ole32.c): Windows hands them strings as
   UTF-16, which this host writes out as UTF-8. */
#include <stdint.h>
#include <stdio.h>

static void write_utf16(FILE *out, const uint16_t *text)
{
    for (; text != NULL && *text != 0; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }
        if (c < 0x80)
        {
            fputc((int)c, out);
        }
        else if (c < 0x800)
        {
            fputc((int)(0xC0 | c >> 6), out);
            fputc((int)(0x80 | (c & 0x3F)), out);
        }
        else if (c < 0x10000)
        {
            fputc((int)(0xE0 | c >> 12), out);
            fputc((int)(0x80 | (c >> 6 & 0x3F)), out);
            fputc((int)(0x80 | (c & 0x3F)), out);
        }
        else
        {
            fputc((int)(0xF0 | c >> 18), out);
            fputc((int)(0x80 | (c >> 12 & 0x3F)), out);
            fputc((int)(0x80 | (c >> 6 & 0x3F)), out);
            fputc((int)(0x80 | (c & 0x3F)), out);
        }
    }
}
