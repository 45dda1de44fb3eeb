/*
 * Stand-in for the Win32 functions that Authentication (part 004) calls through DllImport and that
 * Mono cannot load off Windows: kernel32 GetPrivateProfileString (AlriTec.Utils.IniFile) and ntdll
 * RtlGetVersion (AlriTec.Utils.Utils). The Authentication build compiles it with gcc into
 * libkernel32.so and libntdll.so beside the exe, where Mono finds them.
 *
 * Strings arrive as UTF-8 (CharSet.None). An INI file is read as UTF-16LE when it starts with that
 * byte-order mark (HttpHelper.DownloadToFile writes Encoding.Unicode), else as UTF-8. Sections and
 * keys match without regard to ASCII case, as on Windows.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

static void put_utf8(char **o, uint32_t c)
{
    char *p = *o;
    if (c < 0x80) *p++ = (char)c;
    else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    *o = p;
}

/* Reads the whole file as UTF-8 text; a missing file reads as empty. */
static char *load(const char *path)
{
    char *text;
    FILE *f = fopen(path, "rb");
    long n = 0;
    unsigned char *raw = NULL;
    if (f) {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        fseek(f, 0, SEEK_SET);
        raw = malloc(n + 1);
        n = (long)fread(raw, 1, n, f);
        fclose(f);
    }
    if (n >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) {
        char *o = text = malloc((size_t)n * 2 + 1);
        for (long i = 2; i + 1 < n; i += 2) {
            uint32_t c = raw[i] | raw[i + 1] << 8;
            if (c >= 0xD800 && c < 0xDC00 && i + 3 < n) {
                uint32_t d = raw[i + 2] | raw[i + 3] << 8;
                if (d >= 0xDC00 && d < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (d - 0xDC00); i += 2; }
            }
            put_utf8(&o, c);
        }
        *o = 0;
    } else {
        long skip = (n >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) ? 3 : 0;
        text = malloc(n - skip + 1);
        if (n > skip) memcpy(text, raw + skip, n - skip);
        text[n - skip] = 0;
    }
    free(raw);
    return text;
}

/* Trims blanks (and a CR) from both ends of [*b, *e). */
static void trim(const char **b, const char **e)
{
    while (*b < *e && (**b == ' ' || **b == '\t')) (*b)++;
    while (*e > *b && ((*e)[-1] == ' ' || (*e)[-1] == '\t' || (*e)[-1] == '\r')) (*e)--;
}

static int same(const char *b, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - b) == n && strncasecmp(b, name, n) == 0;
}

/* Walks the lines; for each one tells its section header or key. */
typedef struct {
    const char *name, *name_end;    /* section name for a header, key for a key line */
    const char *value, *value_end;
    int header;
} ini_line;

static int next_line(const char **p, ini_line *l)
{
    const char *b = *p, *e;
    if (!**p) return 0;
    e = strchr(*p, '\n');
    if (!e) e = *p + strlen(*p);
    *p = *e ? e + 1 : e;
    trim(&b, &e);
    l->header = 0;
    l->name = l->name_end = l->value = l->value_end = NULL;
    if (b < e && *b == '[') {
        const char *close = memchr(b, ']', e - b);
        l->header = 1;
        l->name = b + 1;
        l->name_end = close ? close : e;
        trim(&l->name, &l->name_end);
    } else if (b < e && *b != ';') {
        const char *eq = memchr(b, '=', e - b);
        if (eq) {
            l->name = b; l->name_end = eq;
            l->value = eq + 1; l->value_end = e;
            trim(&l->name, &l->name_end);
            trim(&l->value, &l->value_end);
        }
    }
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    const char *v = def ? def : "", *ve = v + strlen(v);
    char *text;
    const char *p;
    ini_line l;
    int in = 0, n;
    if (!ret || size <= 0) return 0;
    text = load(path);
    p = text;
    while (section && key && next_line(&p, &l)) {
        if (l.header) in = same(l.name, l.name_end, section);
        else if (in && l.name && same(l.name, l.name_end, key)) {
            v = l.value; ve = l.value_end;
            /* Matching quotes around a value are dropped, as Windows does. */
            if (ve - v >= 2 && (*v == '"' || *v == '\'') && ve[-1] == *v) { v++; ve--; }
            break;
        }
    }
    n = (int)(ve - v);
    if (n > size - 1) {
        n = size - 1;
        while (n > 0 && ((unsigned char)v[n] & 0xC0) == 0x80) n--;  /* keep whole characters */
    }
    memcpy(ret, v, n);
    ret[n] = 0;
    free(text);
    return n;
}

/* Fills the OSVERSIONINFO head: Windows 10 (10.0), platform NT. Returns STATUS_SUCCESS, or, as on
 * Windows, STATUS_INVALID_PARAMETER when the size is not that of RTL_OSVERSIONINFOW (276) or
 * RTL_OSVERSIONINFOEXW (284). */
int RtlGetVersion(uint32_t *info)
{
    if (info[0] != 276 && info[0] != 284)
        return (int)0xC000000D;
    info[1] = 10;
    info[2] = 0;
    info[3] = 0;
    info[4] = 2;
    return 0;
}
