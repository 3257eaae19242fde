/*
 * Stand-in, not a player: it replaces the player program that src/WinAmpControl/WinAmp.cs drives
 * and the Windows calls that it makes (user32, winmm), so that the library's code can run here.
 * It plays no sound. Built three times from this one file: libuser32.so, libwinmm.so and the
 * player program (`winamp`; no argument opens the window, `/ADD <file>` appends to the playlist).
 *
 * The window and its state live in a plain-text state file, named by WINAMP_STUB_STATE (by
 * default winamp-stub.state in $TMPDIR or /tmp); the window exists while that file does.
 */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

#define WM_COMMAND 273
#define WM_USER 1024
#define MAX_FILES 100
/* The state file's head, written by fprintf and read back by fscanf; the EQ values and the playlist follow. */
#define STATE_FORMAT "version %d\nstatus %d\ntrack %d\nvolume %d\npan %d\neqsel %d\npos %lld\nsince %lld\neq"

struct state {
    int version, status, track, volume, pan, eqsel, eq[11], count;
    long long pos, since; /* position in ms when last set, and the clock (ms) at that moment */
    char files[MAX_FILES][1024];
};

static struct state s;

typedef struct {
    unsigned short wMid, wPid;
    unsigned int vDriverVersion;
    char szPname[32];
    unsigned int dwFormats;
    unsigned short wChannels, wReserved1;
    unsigned int dwSupport;
} WAVEOUTCAPS;

static const char *state_path(void)
{
    static char path[1024];
    const char *env = getenv("WINAMP_STUB_STATE"), *tmp = getenv("TMPDIR");
    if (env && *env) return env;
    snprintf(path, sizeof path, "%s/winamp-stub.state", tmp && *tmp ? tmp : "/tmp");
    return path;
}

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* Opens the window's state under an exclusive lock and loads it; NULL when there is no window. */
static FILE *open_state(int create)
{
    char line[1100];
    int fd = open(state_path(), O_RDWR | (create ? O_CREAT : 0), 0644), i;
    FILE *f;
    if (fd < 0) return NULL;
    flock(fd, LOCK_EX);
    f = fdopen(fd, "r+");
    memset(&s, 0, sizeof s);
    s.version = 0x5066;
    s.volume = 255;
    for (i = 0; i < 11; i++) s.eq[i] = 31;
    if (fscanf(f, STATE_FORMAT, &s.version, &s.status, &s.track, &s.volume, &s.pan, &s.eqsel, &s.pos,
               &s.since) == 8)
        for (i = 0; i < 11; i++) fscanf(f, "%d", &s.eq[i]);
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, "file ", 5) && s.count < MAX_FILES)
            sscanf(line + 5, "%1023[^\n]", s.files[s.count++]);
    return f;
}

static void save_state(FILE *f)
{
    int i;
    rewind(f);
    ftruncate(fileno(f), 0);
    fprintf(f, STATE_FORMAT, s.version, s.status, s.track, s.volume, s.pan, s.eqsel, s.pos, s.since);
    for (i = 0; i < 11; i++) fprintf(f, " %d", s.eq[i]);
    fprintf(f, "\n");
    for (i = 0; i < s.count; i++) fprintf(f, "file %s\n", s.files[i]);
    fclose(f);
}

static long long position(void)
{
    if (s.status == 0) return -1;
    return s.pos + (s.status == 1 ? now_ms() - s.since : 0);
}

static unsigned int little_endian32(const unsigned char *b)
{
    return b[0] | b[1] << 8 | b[2] << 16 | (unsigned int)b[3] << 24;
}

/* The current track's length in seconds, from its WAV header: data bytes over byte rate. */
static int track_length(void)
{
    unsigned char h[8];
    unsigned int size = 0, rate = 0;
    FILE *w;
    if (s.count == 0 || !(w = fopen(s.files[s.track], "rb"))) return -1;
    fseek(w, 12, SEEK_SET);
    while (fread(h, 1, 8, w) == 8) {
        size = little_endian32(h + 4);
        if (!memcmp(h, "data", 4)) break;
        if (!memcmp(h, "fmt ", 4)) {
            fseek(w, 8, SEEK_CUR);
            fread(h, 1, 4, w);
            rate = little_endian32(h);
            size -= 12;
        }
        fseek(w, size + (size & 1), SEEK_CUR);
    }
    fclose(w);
    return rate && !memcmp(h, "data", 4) ? (int)(size / rate) : -1;
}

static void go_to_track(int track)
{
    s.track = track < 0 ? 0 : track < s.count ? track : s.count - 1;
    s.pos = 0;
    s.since = now_ms();
}

int FindWindow(const char *lpClassName, const char *lpWindowName)
{
    return lpClassName && !strcmp(lpClassName, "Winamp v1.x") && access(state_path(), F_OK) == 0;
}

int SendMessage(int hwnd, int wMsg, int wParam, int lParam)
{
    int result = 0;
    FILE *f = hwnd > 0 ? open_state(0) : NULL;
    if (!f) return 0;
    if (wMsg == WM_COMMAND) {
        if (wParam == 40001) { /* Close */
            unlink(state_path());
            fclose(f);
            return 0;
        }
        if (s.count && wParam == 40045) { /* Play */
            go_to_track(s.track);
            s.status = 1;
        } else if (s.status && wParam == 40046) { /* Pause */
            s.pos = position();
            s.since = now_ms();
            s.status = s.status == 1 ? 3 : 1;
        } else if (wParam == 40047) { /* Stop */
            s.status = 0;
        } else if (s.count && (wParam == 40048 || wParam == 40044)) { /* NextTrack, PrevTrack */
            go_to_track(s.track + (wParam == 40048 ? 1 : -1));
        }
    } else if (wMsg == WM_USER) {
        switch (lParam) {
        case 0: result = s.version; break;
        case 101: s.count = s.track = s.status = 0; break;
        case 104: result = s.status; break;
        case 105: result = wParam == 1 ? track_length() : (int)position(); break;
        case 106: if (s.status) s.pos = wParam, s.since = now_ms(); break;
        case 122: s.volume = wParam; break;
        case 123: s.pan = wParam; break;
        case 127: if (wParam >= 0 && wParam <= 10) result = s.eq[s.eqsel = wParam]; break;
        case 128: s.eq[s.eqsel] = wParam; break;
        }
    }
    save_state(f);
    return result;
}

unsigned short GetWindowText(int hwnd, char *lpString, int nMaxCount)
{
    char title[1100] = "", *name, *dot;
    FILE *f = hwnd > 0 ? open_state(0) : NULL;
    if (f) {
        fclose(f);
        if (s.count == 0) {
            strcpy(title, "Winamp");
        } else {
            name = strrchr(s.files[s.track], '/');
            name = name ? name + 1 : s.files[s.track];
            dot = strrchr(name, '.');
            snprintf(title, sizeof title, "%d. %.*s - Winamp", s.track + 1,
                     (int)(dot ? dot - name : (long)strlen(name)), name);
        }
    }
    if (lpString && nMaxCount > 0) snprintf(lpString, nMaxCount, "%s", title);
    return (unsigned short)strlen(title);
}

unsigned short GetWindowTextLength(int hwnd)
{
    return GetWindowText(hwnd, NULL, 0);
}

unsigned short waveOutGetDevCaps(int uDeviceID, WAVEOUTCAPS *lpCaps, int uSize)
{
    WAVEOUTCAPS caps = {0};
    snprintf(caps.szPname, sizeof caps.szPname, "Stand-in wave out");
    caps.wChannels = 2;
    caps.dwSupport = 8; /* WAVECAPS_LRVOLUME */
    memcpy(lpCaps, &caps, uSize < (int)sizeof caps ? uSize : (int)sizeof caps);
    return 0;
}

unsigned short waveOutGetVolume(int uDeviceID, unsigned int *lpdwVolume)
{
    FILE *f = open_state(0);
    unsigned int channel;
    if (f) fclose(f);
    channel = (unsigned int)(f ? s.volume : 0) * 257;
    *lpdwVolume = channel | channel << 16;
    return 0;
}

int main(int argc, char **argv)
{
    FILE *f = open_state(1);
    if (!f) return 1;
    if (argc > 2 && !strcmp(argv[1], "/ADD") && s.count < MAX_FILES)
        snprintf(s.files[s.count++], sizeof s.files[0], "%s", argv[2]);
    save_state(f);
    return 0;
}
