/* Stand-in for winmm.dll's microphone calls (a Windows device), for VoiceRecorder under Mono.
 *
 * Not Windows' multimedia library: a plain replacement with the two calls the program makes.
 * waveInGetNumDevs reports one microphone. mciSendString accepts VoiceRecorder's MCI commands
 * (open, set, record, stop, save, close) for one waveaudio session; it hears nothing, so "save"
 * writes a WAV file of silence (16 kHz, 16-bit, mono) as long as the time between record and stop.
 * Commands it does not know answer 263 (MCIERR_UNRECOGNIZED_COMMAND).
 * Build: stubs/winmm/build.sh DIR   (gives DIR/libwinmm.so, which Mono loads for "winmm.dll").
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

static int is_open;
static double started, stopped;

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

static void narrow(const uint16_t *w, char *out, size_t size)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < size; i++) out[i] = w[i] < 128 ? (char)w[i] : '?';
    out[i] = 0;
}

static void put32(FILE *f, uint32_t v) { fputc(v & 255, f); fputc(v >> 8 & 255, f); fputc(v >> 16 & 255, f); fputc(v >> 24, f); }
static void put16(FILE *f, uint16_t v) { fputc(v & 255, f); fputc(v >> 8, f); }

static int save(const char *command)
{
    const char *q = strchr(command, '"');
    if (!q) return 263;
    char path[1024];
    size_t n = 0;
    for (q++; *q && *q != '"' && n + 1 < sizeof path; q++) path[n++] = *q;
    path[n] = 0;
    double seconds = stopped > started ? stopped - started : 0;
    uint32_t bytes = (uint32_t)(seconds * 16000) * 2;
    FILE *f = fopen(path, "wb");
    if (!f) return 275; /* MCIERR_FILE_NOT_SAVED */
    fwrite("RIFF", 1, 4, f); put32(f, 36 + bytes); fwrite("WAVEfmt ", 1, 8, f);
    put32(f, 16); put16(f, 1); put16(f, 1); put32(f, 16000); put32(f, 32000); put16(f, 2); put16(f, 16);
    fwrite("data", 1, 4, f); put32(f, bytes);
    for (uint32_t i = 0; i < bytes; i++) fputc(0, f);
    fclose(f);
    return 0;
}

int waveInGetNumDevs(void) { return 1; }

int mciSendString(const uint16_t *wide, uint16_t *ret, int retLength, void *callback)
{
    char command[1200];
    narrow(wide, command, sizeof command);
    if (!strncmp(command, "open ", 5)) { if (is_open) return 289; is_open = 1; started = stopped = 0; return 0; } /* 289: alias in use */
    if (!is_open) return 263;
    if (!strncmp(command, "set ", 4)) return 0;
    if (!strncmp(command, "record ", 7)) { started = now(); stopped = 0; return 0; }
    if (!strncmp(command, "stop ", 5)) { if (started > 0 && stopped == 0) stopped = now(); return 0; }
    if (!strncmp(command, "save ", 5)) return save(command);
    if (!strncmp(command, "close ", 6)) { is_open = 0; return 0; }
    return 263;
}

int mciSendStringW(const uint16_t *wide, uint16_t *ret, int retLength, void *callback) { return mciSendString(wide, ret, retLength, callback); }
