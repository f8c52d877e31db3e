/* Stand-in for the sandbox host's SbieDll.dll, built into libSbieDll.so, which Mono loads for the
 * library's DllImport("SbieDll.dll"). There is no driver behind it: the boxes and their settings
 * come from the Sandboxie.ini that SBIE_INI names, and the boxed processes from the list beside it
 * that the Start stand-in adds to. Strings are UTF-16LE, a BOOL is a 4-byte int. */
#include <iconv.h>
#include <pwd.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
#define STATUS_SUCCESS 0
#define STATUS_NOT_FOUND ((int32_t)0xC0000225)

static char **lines; /* the configuration, a UTF-8 line each, without line ends */
static int nlines = -1;

/* Converts inlen bytes between two encodings; returns the bytes written into out. */
static size_t convert(const char *to, const char *from, const void *in, size_t inlen, char *out, size_t outlen)
{
    iconv_t cd = iconv_open(to, from);
    char *ip = (char *)in, *op = out;
    size_t left = outlen;
    iconv(cd, &ip, &inlen, &op, &left);
    iconv_close(cd);
    return outlen - left;
}

/* A name the library passes: read up to its NUL, at most 64 characters. */
static const char *name(const WCHAR *w, char out[256])
{
    size_t n = 0;
    while (n < 64 && w[n]) n++;
    out[convert("UTF-8", "UTF-16LE", w, n * 2, out, 255)] = 0;
    return out;
}

/* Writes s as UTF-16LE with its NUL into dst of size bytes, where dst is not NULL; returns the
 * bytes it takes, NUL included. */
static uint64_t put(void *dst, uint64_t size, const char *s)
{
    char w[8192];
    size_t n = convert("UTF-16LE", "UTF-8", s, strlen(s), w, sizeof w), need = n + 2;
    if (dst && size >= 2) {
        if (n > size - 2) n = (size - 2) & ~1;
        memcpy(dst, w, n);
        memset((char *)dst + n, 0, 2);
    }
    return need;
}

/* (Re)reads the UTF-16LE configuration, as the host does at start and on a reload. */
static void load_conf(void)
{
    const char *path = getenv("SBIE_INI");
    FILE *f = path ? fopen(path, "rb") : NULL;
    static char *text;
    char *w = NULL, *line;
    long n = 0, bom;
    if (f) {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        rewind(f);
        w = malloc(n + 2);
        n = fread(w, 1, n, f);
        fclose(f);
    }
    free(text);
    free(lines);
    text = calloc(n * 2 + 1, 1);
    lines = malloc((n / 2 + 1) * sizeof *lines);
    nlines = 0;
    bom = n >= 2 && (uint8_t)w[0] == 0xFF && (uint8_t)w[1] == 0xFE ? 2 : 0;
    convert("UTF-8", "UTF-16LE", w + bom, n - bom, text, n * 2);
    free(w);
    for (line = strtok(text, "\n"); line; line = strtok(NULL, "\n")) {
        line[strcspn(line, "\r")] = 0;
        lines[nlines++] = line;
    }
}

/* The index-th value (0-based) of a setting in a section, or NULL. */
static const char *conf_get(const char *section, const char *setting, uint32_t index)
{
    size_t sl = strlen(section), tl = strlen(setting);
    int in = 0;
    if (nlines < 0) load_conf();
    for (int i = 0; i < nlines; i++) {
        const char *l = lines[i];
        if (l[0] == '[') in = !strncasecmp(l + 1, section, sl) && l[sl + 1] == ']';
        else if (in && !strncasecmp(l, setting, tl) && l[tl] == '=' && index-- == 0) return l + tl + 1;
    }
    return NULL;
}

/* The index protocol: -1 starts, each call returns the next index, -1 ends. */
int32_t SbieApi_EnumBoxes(int32_t index, WCHAR *boxname)
{
    if (nlines < 0) load_conf();
    for (int i = index + 1; i < nlines; i++) {
        char box[256], *end = strchr(lines[i], ']');
        if (lines[i][0] != '[' || !end || !strncasecmp(lines[i], "[GlobalSettings]", 16) || !strncasecmp(lines[i], "[UserSettings_", 14))
            continue;
        snprintf(box, sizeof box, "%.*s", (int)(end - lines[i] - 1), lines[i] + 1);
        put(boxname, 34, box);
        return i;
    }
    return -1;
}

/* The three root paths of a box, from its section, else from [GlobalSettings], expanded; with
 * NULL buffers only the byte lengths. */
static int32_t box_paths(const char *box, WCHAR *filepath, WCHAR *keypath, WCHAR *ipcpath,
                         uint64_t *filepathlen, uint64_t *keypathlen, uint64_t *ipcpathlen)
{
    static const char *settings[] = { "FileRootPath", "KeyRootPath", "IpcRootPath" };
    WCHAR *buffers[] = { filepath, keypath, ipcpath };
    uint64_t *lengths[] = { filepathlen, keypathlen, ipcpathlen };
    for (int i = 0; i < 3; i++) {
        const char *v = conf_get(box, settings[i], 0);
        char path[4096] = "";
        FILE *f = fmemopen(path, sizeof path, "w");
        if (!v) v = conf_get("GlobalSettings", settings[i], 0);
        for (; v && *v; v++) {
            if (!strncmp(v, "%SANDBOX%", 9)) fputs(box, f), v += 8;
            else if (!strncmp(v, "%USER%", 6)) fputs(getpwuid(getuid())->pw_name, f), v += 5;
            else fputc(*v, f);
        }
        fclose(f);
        *lengths[i] = put(buffers[i], *lengths[i], path);
    }
    return STATUS_SUCCESS;
}

int32_t SbieApi_QueryBoxPath(const WCHAR *boxname, WCHAR *filepath, WCHAR *keypath, WCHAR *ipcpath,
                             uint64_t *filepathlen, uint64_t *keypathlen, uint64_t *ipcpathlen)
{
    char box[256];
    return box_paths(name(boxname, box), filepath, keypath, ipcpath, filepathlen, keypathlen, ipcpathlen);
}

/* The list of boxed processes, "pid box" a line, that the Start stand-in keeps beside SBIE_INI. */
static FILE *open_processes(void)
{
    char path[4096];
    snprintf(path, sizeof path, "%s.processes", getenv("SBIE_INI"));
    return fopen(path, "r");
}

/* Whether a process runs: one that has ended is not listed, a zombie included. */
static int live(uint32_t pid)
{
    char path[64], stat[512], *state = NULL;
    FILE *f;
    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    if (!(f = fopen(path, "r"))) return 0;
    if (fgets(stat, sizeof stat, f)) state = strrchr(stat, ')');
    fclose(f);
    return state && state[2] != 'Z';
}

/* The box of a live boxed process, or 0 when pid is none. */
static int box_of(uint32_t pid, char box[256])
{
    FILE *f = open_processes();
    uint32_t p;
    char b[256];
    int found = 0;
    while (f && fscanf(f, "%u %255s", &p, b) == 2)
        if (p == pid) found = 1, strcpy(box, b);
    if (f) fclose(f);
    return found && live(pid);
}

int32_t SbieApi_QueryProcessPath(uint32_t processid, WCHAR *filepath, WCHAR *keypath, WCHAR *ipcpath,
                                 uint64_t *filepathlen, uint64_t *keypathlen, uint64_t *ipcpathlen)
{
    char box[256];
    if (!box_of(processid, box)) return STATUS_NOT_FOUND;
    return box_paths(box, filepath, keypath, ipcpath, filepathlen, keypathlen, ipcpathlen);
}

/* The box's live processes of every session, the count in element 0. */
int32_t SbieApi_EnumProcessEx(const WCHAR *boxname, int32_t allsessions, int32_t whichsession, uint32_t *boxedpids)
{
    FILE *f = open_processes();
    char box[256], b[256];
    uint32_t pid;
    name(boxname, box);
    boxedpids[0] = 0;
    while (f && boxedpids[0] < 511 && fscanf(f, "%u %255s", &pid, b) == 2)
        if (!strcasecmp(b, box) && live(pid)) boxedpids[++boxedpids[0]] = pid;
    if (f) fclose(f);
    return STATUS_SUCCESS;
}

int32_t SbieApi_QueryProcess(uint32_t processid, WCHAR *boxname, WCHAR *imagename, WCHAR *sidstring, uint32_t *sessionid)
{
    char box[256], path[64], comm[64] = "", sid[64];
    struct stat owner;
    FILE *f;
    if (!box_of(processid, box)) return STATUS_NOT_FOUND;
    snprintf(path, sizeof path, "/proc/%u/comm", processid);
    if ((f = fopen(path, "r"))) {
        if (fgets(comm, sizeof comm, f)) comm[strcspn(comm, "\n")] = 0;
        fclose(f);
    }
    snprintf(path, sizeof path, "/proc/%u", processid);
    snprintf(sid, sizeof sid, "S-1-22-1-%u", stat(path, &owner) == 0 ? owner.st_uid : 0);
    put(boxname, 34, box);
    put(imagename, 96, comm);
    put(sidstring, 96, sid);
    if (sessionid) *sessionid = getsid(processid);
    return STATUS_SUCCESS;
}

/* Ends a process and waits, a second at most, until it has ended; returns whether it could. */
static int end(uint32_t pid)
{
    int done = kill(pid, SIGKILL) == 0;
    for (int i = 0; i < 100 && live(pid); i++) usleep(10000);
    return done;
}

int32_t SbieDll_KillOne(uint64_t processid)
{
    char box[256];
    return box_of(processid, box) && end(processid);
}

int32_t SbieDll_KillAll(int32_t sessionid, const WCHAR *boxname)
{
    uint32_t pids[512];
    int32_t done = 1;
    SbieApi_EnumProcessEx(boxname, 1, sessionid, pids);
    for (uint32_t i = 1; i <= pids[0]; i++) done &= end(pids[i]);
    return done;
}

int32_t SbieApi_QueryConf(const WCHAR *sectionname, const WCHAR *settingname, uint32_t settingindex, WCHAR *value, uint32_t valuelen)
{
    char section[256], setting[256];
    const char *v = conf_get(name(sectionname, section), name(settingname, setting), settingindex);
    put(value, valuelen, v ? v : "");
    return v ? STATUS_SUCCESS : STATUS_NOT_FOUND;
}

uint32_t SbieApi_ReloadConf(uint32_t sessionid)
{
    load_conf();
    return STATUS_SUCCESS;
}

/* There is no hooking engine on this host: the hook is only reported. Its name comes as the
 * library's Char[], which the marshaller hands on as 8-bit characters. */
void SbieDll_Hook(const char *hookname, void *sourcefunc, void *detourfunc)
{
    fprintf(stderr, "SbieDll_Hook: no hooking engine here, %.64s is not set\n", hookname);
}
