/* Stands in for SIGetCode.dll (a Windows DLL): GetWBCode, the Wubi-86 code of a text, one key a character (the first
   key of its full code in Debian's rime-data-wubi); other characters stay as they are. count > 0 cuts the code to
   count keys. UTF-8 in and out; the result is malloc'ed, the .NET marshaller frees it. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char key[0x110000], len[0x110000];
static pthread_once_t once = PTHREAD_ONCE_INIT;

static int utf8(const unsigned char **s)
{
    const unsigned char *p = *s;
    int c = *p++, n = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (n) c &= 0x3F >> n;
    while (n-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
    *s = p;
    return c;
}

/* single-character entries "字<TAB>code<TAB>weight"; the longest code is the full one, z codes are symbols */
static void load(void)
{
    char line[512];
    int body = 0;
    FILE *f = fopen("/usr/share/rime-data/wubi86.dict.yaml", "r");
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        const unsigned char *p = (const unsigned char *)line;
        int c, n;
        if (!body) { body = !strcmp(line, "...\n"); continue; }
        c = utf8(&p);
        if (*p != '\t' || p[1] == 'z' || c >= 0x110000) continue;
        n = strcspn((const char *)p + 1, "\t\n");
        if (n > len[c]) { len[c] = n; key[c] = p[1]; }
    }
    fclose(f);
}

char *GetWBCode(const char *hypy, int count)
{
    const unsigned char *p = (const unsigned char *)hypy;
    char *code = malloc(strlen(hypy) + 1), *o = code;
    pthread_once(&once, load);
    for (int n = 0; *p && (count <= 0 || n < count); n++) {
        const unsigned char *s = p;
        int c = utf8(&p);
        if (c < 0x110000 && key[c]) *o++ = key[c];
        else { memcpy(o, s, p - s); o += p - s; }
    }
    *o = 0;
    return code;
}
