/*
 * Stand-in for shell32.dll on machines without Windows: only CommandLineToArgvW, which
 * Util.CmdLineArgsToArgs calls. Mono resolves the DllImport name shell32.dll to libshell32.so
 * beside CustDMExt.dll. The result is one malloc'd block, the pointer array followed by the
 * strings, so the caller's single Marshal.FreeHGlobal releases it.
 */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t utf16;

static int IsBlank(utf16 c)
{
    return c == ' ' || c == '\t';
}

utf16 **CommandLineToArgvW(const utf16 *cmdLine, int *numArgs)
{
    size_t len = 0;
    if (cmdLine == NULL || numArgs == NULL)
        return NULL;
    while (cmdLine[len] != 0)
        len++;

    // There are at most len + 1 arguments, and each input character gives at most one output
    // character besides the terminators.
    utf16 **argv = malloc((len + 2) * sizeof(utf16 *) + (2 * len + 2) * sizeof(utf16));
    if (argv == NULL)
        return NULL;
    utf16 *out = (utf16 *)(argv + len + 2);
    const utf16 *p = cmdLine;
    int n = 0;

    // The program name runs to the first blank, or from a quote to the next, with no escapes.
    argv[n++] = out;
    if (*p == '"')
    {
        for (p++; *p != 0 && *p != '"'; p++)
            *out++ = *p;
        if (*p == '"')
            p++;
    }
    else
    {
        for (; *p != 0 && !IsBlank(*p); p++)
            *out++ = *p;
    }
    *out++ = 0;

    for (;;)
    {
        int quoted = 0;
        while (IsBlank(*p))
            p++;
        if (*p == 0)
            break;
        argv[n++] = out;
        while (*p != 0 && (quoted || !IsBlank(*p)))
        {
            size_t slashes = 0;
            while (*p == '\\')
            {
                slashes++;
                p++;
            }
            if (*p == '"')
            {
                // 2n backslashes give n and the quote toggles quoting; 2n+1 give n and a quote.
                for (size_t i = 0; i < slashes / 2; i++)
                    *out++ = '\\';
                if (slashes % 2 == 1)
                    *out++ = '"';
                else
                    quoted = !quoted;
                p++;
            }
            else if (slashes > 0)
            {
                for (size_t i = 0; i < slashes; i++)
                    *out++ = '\\';
            }
            else
            {
                *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    *numArgs = n;
    return argv;
}
