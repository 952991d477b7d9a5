/*
 * Stand-in for the Windows kernel32 INI calls that the launcher makes, for Mono on Linux, which
 * loads it as libkernel32.so beside the exe: GetPrivateProfileString and WritePrivateProfileString
 * doing real reads and writes of the named INI file. Names, values and paths arrive as UTF-16; the
 * file is read and written as UTF-8. Sections and keys match without regard to case, a null value
 * deletes the key, and a call with all three strings null flushes (nothing is cached here).
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t utf16;
typedef struct { const char *b, *e; } span;

static char *to_utf8(const utf16 *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    unsigned char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return (char *)out;
}

/* Copies UTF-8 text into a UTF-16 buffer of size units, always terminated; returns the units copied. */
static uint32_t copy_utf16(const unsigned char *s, const unsigned char *end, utf16 *out, uint32_t size)
{
    uint32_t n = 0;
    while (s < end && n + 1 < size) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && s < end) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= size) break;
            c -= 0x10000;
            out[n++] = 0xD800 + (c >> 10);
            out[n++] = 0xDC00 + (c & 0x3FF);
        } else out[n++] = c;
    }
    out[n] = 0;
    return n;
}

static char *load(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(len + 1);
    len = fread(text, 1, len, f);
    text[len] = 0;
    fclose(f);
    return text;
}

static span trim(const char *b, const char *e)
{
    while (b < e && isspace((unsigned char)*b)) b++;
    while (e > b && isspace((unsigned char)e[-1])) e--;
    return (span){ b, e };
}

static int same(span s, const char *name)
{
    return (size_t)(s.e - s.b) == strlen(name) && strncasecmp(s.b, name, s.e - s.b) == 0;
}

/*
 * Finds key in [section]. On a hit, line is the key's whole line and value its trimmed value.
 * insert is set, when the section exists, to the end of its last non-blank line.
 */
static int find(const char *text, const char *section, const char *key, span *line, span *value, const char **insert)
{
    int inside = 0;
    *insert = NULL;
    for (const char *p = text; *p;) {
        const char *e = strchr(p, '\n'), *next = e ? e + 1 : p + strlen(p);
        span t = trim(p, e ? e : next);
        if (t.b < t.e && *t.b == '[') {
            if (inside) break;
            const char *close = memchr(t.b, ']', t.e - t.b);
            if (close && same(trim(t.b + 1, close), section)) { inside = 1; *insert = next; }
        } else if (inside && t.b < t.e) {
            const char *eq = memchr(t.b, '=', t.e - t.b);
            if (eq && *t.b != ';' && same(trim(t.b, eq), key)) {
                *line = (span){ p, next };
                *value = trim(eq + 1, t.e);
                return 1;
            }
            *insert = next;
        }
        p = next;
    }
    return 0;
}

static uint32_t get(const utf16 *section, const utf16 *key, const utf16 *fallback, utf16 *out, uint32_t size, const utf16 *path)
{
    if (!out || size == 0) return 0;
    char *s = to_utf8(section), *k = to_utf8(key), *f = to_utf8(path), *text = f ? load(f) : NULL;
    span line, value;
    const char *insert;
    uint32_t n;
    if (text && s && k && find(text, s, k, &line, &value, &insert)) {
        n = copy_utf16((const unsigned char *)value.b, (const unsigned char *)value.e, out, size);
    } else {
        char *d = to_utf8(fallback);
        n = d ? copy_utf16((unsigned char *)d, (unsigned char *)d + strlen(d), out, size) : (out[0] = 0);
        free(d);
    }
    free(s); free(k); free(f); free(text);
    return n;
}

static int put(const utf16 *wsection, const utf16 *wkey, const utf16 *wvalue, const utf16 *wpath)
{
    if (!wsection && !wkey && !wvalue) return 1;
    if (!wsection || !wkey || !wpath) return 0;
    char *section = to_utf8(wsection), *key = to_utf8(wkey), *value = to_utf8(wvalue), *path = to_utf8(wpath);
    char *text = load(path);
    if (!text) text = calloc(1, 1);
    const char *nl = strstr(text, "\r\n") || !*text ? "\r\n" : "\n";
    span line, old;
    const char *insert;
    int found = find(text, section, key, &line, &old, &insert), ok = 1;
    if (found || value) {
        size_t tmplen = strlen(path) + 5;
        char *tmp = malloc(tmplen);
        snprintf(tmp, tmplen, "%s.tmp", path);
        FILE *f = fopen(tmp, "wb");
        if (!f) ok = 0;
        else {
            const char *cut = found ? line.b : insert ? insert : text + strlen(text);
            const char *rest = found ? line.e : cut;
            fwrite(text, 1, cut - text, f);
            if (cut > text && cut[-1] != '\n') fputs(nl, f);
            if (!found && !insert) fprintf(f, "[%s]%s", section, nl);
            if (value) fprintf(f, "%s=%s%s", key, value, nl);
            fputs(rest, f);
            ok = fclose(f) == 0 && rename(tmp, path) == 0;
            if (!ok) remove(tmp);
        }
        free(tmp);
    }
    free(section); free(key); free(value); free(path); free(text);
    return ok;
}

uint32_t GetPrivateProfileString(const utf16 *s, const utf16 *k, const utf16 *d, utf16 *o, uint32_t n, const utf16 *p) { return get(s, k, d, o, n, p); }
uint32_t GetPrivateProfileStringW(const utf16 *s, const utf16 *k, const utf16 *d, utf16 *o, uint32_t n, const utf16 *p) { return get(s, k, d, o, n, p); }
int WritePrivateProfileString(const utf16 *s, const utf16 *k, const utf16 *v, const utf16 *p) { return put(s, k, v, p); }
int WritePrivateProfileStringW(const utf16 *s, const utf16 *k, const utf16 *v, const utf16 *p) { return put(s, k, v, p); }
