/* Stand-in for the Windows DLL kernel32, built as libkernel32.so: only GetPrivateProfileString,
   the one member that ManagedClass2 calls. Strings come as UTF-8 char*, the answer goes to a
   char buffer of nSize. */
#include <stdio.h>
#include <string.h>
#include <strings.h>

/* Cuts blanks off both ends, in place */
static char *Trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t')
        s++;
    e = s + strlen(s);
    while (e > s && strchr(" \t\r\n", e[-1]))
        *--e = 0;
    return s;
}

/* Copies the value of key in [section] of the INI file, or the default, and returns its length */
int GetPrivateProfileString(const char *section, const char *key, const char *def,
    char *retVal, int nSize, const char *filePath)
{
    char line[4096];
    char *p, *q;
    const char *val = def ? def : "";
    int inSection = 0;
    int len;
    FILE *f = fopen(filePath, "r");

    while (f && fgets(line, sizeof line, f))
    {
        p = Trim(line);
        if (*p == '[')
        {
            if ((q = strchr(p, ']')) != NULL)
                *q = 0;
            inSection = strcasecmp(Trim(p + 1), section) == 0;
        }
        else if (inSection && (q = strchr(p, '=')) != NULL)
        {
            *q = 0;
            if (strcasecmp(Trim(p), key) == 0)
            {
                val = Trim(q + 1);
                break;
            }
        }
    }
    if (f)
        fclose(f);
    if (nSize <= 0)
        return 0;
    len = (int)strlen(val);
    if (len > nSize - 1)
        len = nSize - 1;
    memcpy(retVal, val, len);
    retVal[len] = 0;
    return len;
}
