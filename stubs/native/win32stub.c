/* Stands in for the Windows system calls the programs make (kernel32, user32), mapped to this
   library by <dllmap> in galriRio.exe.config and DalvoRaHelperUpdate.exe.config. GetPrivateProfileString
   reads the INI file for real (a Windows path: drive letter dropped, backslashes as slashes); there are
   no native windows here, so FindWindow finds none and the window calls do nothing. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

int SetDllDirectory(const char *lpPathName)
{
    return 1;
}

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

long GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char path[4096], line[4096], found[4096], *p, cur[1024] = "";
    const char *val = def ? def : "";
    FILE *f;
    snprintf(path, sizeof path, "%s", file && isalpha((unsigned char)file[0]) && file[1] == ':' ? file + 2 : file ? file : "");
    for (p = path; *p; p++) if (*p == '\\') *p = '/';
    if ((f = fopen(path, "r"))) {
        while (fgets(line, sizeof line, f)) {
            char *l = trim(line), *eq;
            if (*l == '[' && (p = strchr(l, ']'))) { *p = 0; snprintf(cur, sizeof cur, "%s", l + 1); continue; }
            if (*l == ';' || !(eq = strchr(l, '='))) continue;
            *eq = 0;
            if (strcasecmp(cur, section) == 0 && strcasecmp(trim(l), key) == 0) {
                snprintf(found, sizeof found, "%s", trim(eq + 1));
                val = found;
                break;
            }
        }
        fclose(f);
    }
    if (size <= 0) return 0;
    snprintf(ret, size, "%s", val);
    return (long)strlen(ret);
}

int FindWindow(const char *lpClassName, const char *lpWindowName)
{
    return 0;
}

int SendMessage(int hwnd, int wMsg, int wParam, int lParam)
{
    return 0;
}

int ShowWindowAsync(void *hWnd, int cmdShow)
{
    return hWnd != 0;
}

int SetForegroundWindow(void *hWnd)
{
    return hWnd != 0;
}
