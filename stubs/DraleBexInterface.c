/* Stand-in for the vendor's native tracing library DraleBexInterface.dll, built as
   libDraleBexInterface.so. Each call's UTF-16LE text becomes one UTF-8 line on standard error, or
   is appended to the file that the environment setting DRALEBEX_TRACE names. */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>

static void trace(const char *mark, int len, char *text)
{
    char *out = malloc(2 * (size_t)len + 1), *end = out;
    size_t in_left = len, out_left = 2 * (size_t)len;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &text, &in_left, &end, &out_left);
    iconv_close(cd);
    *end = 0;
    const char *path = getenv("DRALEBEX_TRACE");
    FILE *f = path ? fopen(path, "a") : stderr;
    if (f)
    {
        fprintf(f, "%s%s\n", mark, out);
        if (f != stderr)
        {
            fclose(f);
        }
    }
    free(out);
}

void TraceOutput(int len, char *text)
{
    trace("", len, text);
}

void TraceOutputCritical(int len, char *text)
{
    trace("CRITICAL ", len, text);
}
