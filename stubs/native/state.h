/* Shared by the native device stand-ins (not a stand-in itself): reads the "key=value" lines of a
   device's state file, named by an environment variable and read again at each call, so a run can
   plug and unplug the device by writing or removing the file. Lines starting with '#' are comments. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Copies the nth value (0-based) of key into buf; returns buf, or NULL when the file or key is missing. */
static char *state_get(const char *env, const char *key, int nth, char *buf, size_t n)
{
    const char *path = getenv(env);
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[8192];
    char *found = NULL;
    size_t kl = strlen(key);
    if (!f) return NULL;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || strncmp(line, key, kl) != 0 || line[kl] != '=') continue;
        if (nth-- > 0) continue;
        snprintf(buf, n, "%s", line + kl + 1);
        found = buf;
        break;
    }
    fclose(f);
    return found;
}

/* Writes key=value into the state file, replacing the key's line or adding one. */
static __attribute__((unused)) void state_set(const char *env, const char *key, const char *value)
{
    const char *path = getenv(env);
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[8192], *out = NULL;
    size_t len = 0, kl = strlen(key);
    FILE *m = open_memstream(&out, &len);
    int done = 0;
    if (!f) { fclose(m); free(out); return; }
    while (fgets(line, sizeof line, f)) {
        if (!done && strncmp(line, key, kl) == 0 && line[kl] == '=') {
            fprintf(m, "%s=%s\n", key, value);
            done = 1;
        } else
            fputs(line, m);
    }
    fclose(f);
    if (!done) fprintf(m, "%s=%s\n", key, value);
    fclose(m);
    if ((f = fopen(path, "w"))) { fwrite(out, 1, len, f); fclose(f); }
    free(out);
}
