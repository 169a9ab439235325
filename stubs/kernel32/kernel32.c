/*
 * Stand-in for the two Windows profile (INI) functions that AppConfig calls through
 * [DllImport("kernel32", CharSet = CharSet.Unicode)], so AppConfig reads and writes config.ini
 * when the tests run on Linux. Strings arrive as UTF-16 (plain names: .NET on Linux probes no W
 * suffix); the file is kept as UTF-8 text: "[section]" lines and "key=value" lines.
 * Built by the test project with gcc into its output folder as libkernel32.so.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

/* UTF-16 to a newly allocated UTF-8 string. */
static char *to_utf8(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 4 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | (c >> 12)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | (c >> 18)); *p++ = (char)(0x80 | ((c >> 12) & 0x3F)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* UTF-8 into a UTF-16 buffer of size units, terminated; returns the units written. */
static int to_utf16(const char *s, wchar16 *buf, int size)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n < size - 1) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            c -= 0x10000;
            buf[n++] = (wchar16)(0xD800 + (c >> 10));
            buf[n++] = (wchar16)(0xDC00 + (c & 0x3FF));
        } else {
            buf[n++] = (wchar16)c;
        }
    }
    if (size > 0) buf[n] = 0;
    return n;
}

static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(len + 1);
    size_t got = fread(data, 1, len, f);
    data[got] = 0;
    fclose(f);
    return data;
}

static void trim(char **start, char **end)
{
    while (*start < *end && (**start == ' ' || **start == '\t')) (*start)++;
    while (*end > *start && ((*end)[-1] == ' ' || (*end)[-1] == '\t' || (*end)[-1] == '\r')) (*end)--;
}

static int same(const char *a, size_t alen, const char *b)
{
    return strlen(b) == alen && strncasecmp(a, b, alen) == 0;
}

/*
 * Finds key in section. On a hit, value_start and value_end mark the value and the line bounds are
 * returned through line_start and line_end; section_end is where the section's lines end.
 */
static int find_key(const char *data, const char *section, const char *key,
                    const char **value_start, const char **value_end,
                    const char **line_start, const char **line_end, const char **section_end)
{
    int in_section = 0;
    *section_end = NULL;
    for (const char *line = data; *line;) {
        const char *eol = strchr(line, '\n');
        const char *next = eol ? eol + 1 : line + strlen(line);
        char *s = (char *)line, *e = (char *)(eol ? eol : next);
        trim(&s, &e);
        if (s < e && *s == '[') {
            char *close = memchr(s, ']', e - s);
            if (in_section) return 0;
            in_section = close && same(s + 1, close - s - 1, section);
            if (in_section) *section_end = next;
        } else if (in_section) {
            char *eq = memchr(s, '=', e - s);
            if (s < e) *section_end = next;
            if (eq) {
                char *ks = s, *ke = eq;
                trim(&ks, &ke);
                if (same(ks, ke - ks, key)) {
                    char *vs = eq + 1, *ve = e;
                    trim(&vs, &ve);
                    *value_start = vs; *value_end = ve;
                    *line_start = line; *line_end = next;
                    return 1;
                }
            }
        }
        line = next;
    }
    return 0;
}

int GetPrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *def,
                            wchar16 *ret, int size, const wchar16 *file)
{
    char *path = to_utf8(file), *sec = to_utf8(section), *k = to_utf8(key);
    char *data = read_all(path);
    int n;
    const char *vs, *ve, *ls, *le, *se;
    if (data && find_key(data, sec, k, &vs, &ve, &ls, &le, &se)) {
        char *value = strndup(vs, ve - vs);
        n = to_utf16(value, ret, size);
        free(value);
    } else {
        char *d = to_utf8(def);
        n = to_utf16(d, ret, size);
        free(d);
    }
    free(data); free(path); free(sec); free(k);
    return n;
}

long WritePrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *value,
                               const wchar16 *file)
{
    char *path = to_utf8(file), *sec = to_utf8(section), *k = to_utf8(key), *v = to_utf8(value);
    char *data = read_all(path);
    if (!data) data = calloc(1, 1);
    size_t len = strlen(data);
    char *line = malloc(strlen(k) + strlen(v) + strlen(sec) + 8);
    const char *vs, *ve, *ls, *le, *se;
    const char *cut_start, *cut_end;
    if (find_key(data, sec, k, &vs, &ve, &ls, &le, &se)) {
        sprintf(line, "%s=%s\n", k, v);
        cut_start = ls; cut_end = le;
    } else if (se) {
        sprintf(line, "%s=%s\n", k, v);
        cut_start = cut_end = se;
    } else {
        sprintf(line, "[%s]\n%s=%s\n", sec, k, v);
        cut_start = cut_end = data + len;
    }
    long ok = 0;
    FILE *f = fopen(path, "wb");
    if (f) {
        fwrite(data, 1, cut_start - data, f);
        /* A last line without a newline gets one before the new key or section. */
        if (cut_start == cut_end && cut_start > data && cut_start[-1] != '\n') fputc('\n', f);
        fputs(line, f);
        fwrite(cut_end, 1, data + len - cut_end, f);
        ok = fclose(f) == 0;
    }
    free(line); free(data); free(path); free(sec); free(k); free(v);
    return ok;
}
