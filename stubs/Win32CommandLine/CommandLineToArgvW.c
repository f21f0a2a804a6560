/* Stand-in for Windows' shell32 CommandLineToArgvW and kernel32 LocalFree, so that WiX's
 * Command.GetCommandLineArgs (BootstrapperCore.dll) runs under Mono on Linux. Strings are UTF-16.
 * Windows' quoting rules: the program name ends at whitespace outside quotes, with no escapes; in the
 * other arguments 2n backslashes and a quote give n backslashes and open or close quoting, 2n+1
 * backslashes and a quote give n backslashes and a literal quote, other backslashes stay as they are. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t wchar16;

static int is_space(wchar16 c) { return c == ' ' || c == '\t'; }

/* Splits cmd; when out is given, writes the arguments there and their starts to argv.
 * Returns the number of arguments and, in *units, the UTF-16 units they take with their terminators. */
static int split(const wchar16 *cmd, wchar16 **argv, wchar16 *out, size_t *units)
{
    const wchar16 *p = cmd;
    size_t n = 0;
    int argc = 0, quoted = 0;

#define PUT(c) do { if (out) out[n] = (c); n++; } while (0)
    if (argv) argv[argc] = out + n;
    for (; *p && (quoted || !is_space(*p)); p++) {
        if (*p == '"') quoted = !quoted;
        else PUT(*p);
    }
    PUT(0);
    argc++;

    for (;;) {
        while (is_space(*p)) p++;
        if (!*p) break;
        if (argv) argv[argc] = out + n;
        quoted = 0;
        while (*p && (quoted || !is_space(*p))) {
            size_t slashes = 0, i;
            while (*p == '\\') { slashes++; p++; }
            if (*p == '"') {
                for (i = 0; i < slashes / 2; i++) PUT('\\');
                if (slashes % 2) PUT('"');
                else quoted = !quoted;
                p++;
            } else {
                for (i = 0; i < slashes; i++) PUT('\\');
                if (*p && (quoted || !is_space(*p))) { PUT(*p); p++; }
            }
        }
        PUT(0);
        argc++;
    }
#undef PUT
    *units = n;
    return argc;
}

/* One block holds the pointers and the strings, freed with LocalFree. */
wchar16 **CommandLineToArgvW(const wchar16 *cmd, int *argc)
{
    size_t units;
    int count = split(cmd, NULL, NULL, &units);
    wchar16 **argv = malloc((count + 1) * sizeof(wchar16 *) + units * sizeof(wchar16));
    if (!argv) return NULL;
    split(cmd, argv, (wchar16 *)(argv + count + 1), &units);
    argv[count] = NULL;
    *argc = count;
    return argv;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
