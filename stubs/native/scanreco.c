/* Stands in for scanreco.dll, the invoice scanner library CallOcr calls. The scanner's feeder is the
   folder named by DALVORA_SCAN_DIR (no folder means no scanner): each page is the files sharing one
   name stem (e.g. 01.tif and 01.jpg; one file serves for both), taken in name order. FpScanNewPage
   takes the first page out of the folder into its "scanned" subfolder as ScanTemp.tif, temp1.tif and
   ScanTempCF.jpg, as the scanner writes them, and returns that `.../ScanTemp.tif` path in szFpImage
   (with slashes: native GDI+ opens it, which MONO_IOMAP does not reach); status 1 when no page is left. */
#include <ctype.h>
#include <dirent.h>
#include <strings.h>
#include <unistd.h>
#include <sys/stat.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define VERSION 300

static const char *scan_dir(void)
{
    const char *d = getenv("DALVORA_SCAN_DIR");
    struct stat st;
    return d && stat(d, &st) == 0 && S_ISDIR(st.st_mode) ? d : NULL;
}

int FpGetVersion(int nCompanyCode, int nScannerCode)
{
    return scan_dir() ? VERSION : -1;
}

int FpScannerInitialize(void)
{
    return scan_dir() ? 0 : -1;
}

int FpScannerTerminate(int wAction)
{
    return scan_dir() ? 0 : -1;
}

static int copy_file(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    char buf[65536];
    size_t n;
    if (!out) { if (in) fclose(in); return -1; }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0) fwrite(buf, 1, n, out);
    fclose(in);
    fclose(out);
    return 0;
}

/* The record's first field is szFpImage, 258 ANSI chars; the other fields are left empty. */
int FpScanNewPage(char *lpFpBuffer, void *lpFpExtBuffer, int *isBarCode, int multistream)
{
    const char *dir = scan_dir();
    char stem[256] = "", path[4096], jpg[4096] = "", tif[4096] = "", out[4096];
    struct dirent *e;
    struct stat st;
    DIR *d;
    if (!dir || !(d = opendir(dir))) return 1;
    while ((e = readdir(d))) {        /* first page: the smallest stem of a regular file */
        char s[256], *dot;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (stat(path, &st) != 0 || !S_ISREG(st.st_mode)) continue;
        snprintf(s, sizeof s, "%s", e->d_name);
        if ((dot = strrchr(s, '.'))) *dot = 0;
        if (!stem[0] || strcmp(s, stem) < 0) snprintf(stem, sizeof stem, "%s", s);
    }
    rewinddir(d);
    while (stem[0] && (e = readdir(d))) {
        const char *dot = strrchr(e->d_name, '.');
        size_t sl = dot ? (size_t)(dot - e->d_name) : strlen(e->d_name);
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (sl != strlen(stem) || strncmp(e->d_name, stem, sl) != 0 || stat(path, &st) != 0 || !S_ISREG(st.st_mode)) continue;
        if (dot && (strcasecmp(dot, ".jpg") == 0 || strcasecmp(dot, ".jpeg") == 0)) strcpy(jpg, path);
        else strcpy(tif, path);
    }
    closedir(d);
    if (!stem[0]) return 1;
    snprintf(out, sizeof out, "%s/scanned", dir);
    mkdir(out, 0755);
    snprintf(path, sizeof path, "%s/ScanTemp.tif", out);
    copy_file(tif[0] ? tif : jpg, path);
    snprintf(path, sizeof path, "%s/temp1.tif", out);
    copy_file(tif[0] ? tif : jpg, path);
    snprintf(path, sizeof path, "%s/ScanTempCF.jpg", out);
    copy_file(jpg[0] ? jpg : tif, path);
    if (jpg[0]) unlink(jpg);
    if (tif[0]) unlink(tif);
    snprintf(lpFpBuffer, 258, "%s/ScanTemp.tif", out);
    return 0;
}

/* Reads the invoice image file the caller names (a Windows path: drive letter dropped, backslashes as
   slashes): 0 when it can be read, 1 when not. */
int FpScanImage(const char *lpszImageFileName)
{
    char path[4096], *p;
    FILE *f;
    if (!lpszImageFileName) return 1;
    snprintf(path, sizeof path, "%s", isalpha((unsigned char)lpszImageFileName[0]) && lpszImageFileName[1] == ':' ? lpszImageFileName + 2 : lpszImageFileName);
    for (p = path; *p; p++) if (*p == '\\') *p = '/';
    if (!(f = fopen(path, "rb"))) return 1;
    fclose(f);
    return 0;
}
