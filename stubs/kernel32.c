/*
 * kernel32.dll.so - a plain stand-in for the Windows console, so that garbedor runs in a Linux
 * terminal. It is not Windows and not a terminal emulator: it holds only the kernel32 functions
 * that conlib calls, with their Win32 meaning, over the terminal on file descriptors 0 and 1.
 *
 * - Screen buffers are cells (UTF-16 char + attribute) with a cursor and an inclusive window
 *   rectangle. The active buffer's window is drawn on the terminal's alternate screen.
 * - From the first SetConsoleActiveScreenBuffer on, what the process and its children write to
 *   descriptor 1 lands as text in the buffer last given to SetStdHandle(STD_OUTPUT_HANDLE), and
 *   what they write to 2 in the original buffer, as with the console handles a child inherits.
 * - Keys from the terminal become KEY_EVENT records; a size change a WINDOW_BUFFER_SIZE_EVENT.
 * - At exit the terminal is given back as it was, and what was written to the original buffer
 *   is printed. A crash aborts without running atexit: a small guard process, which passes on
 *   what is written to 2, then gives the terminal back and prints that.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef intptr_t HANDLE;

typedef struct { int16_t X, Y; } COORD;
typedef struct { int16_t Left, Top, Right, Bottom; } SMALL_RECT;
typedef struct { uint16_t ch; int16_t attr; } CHAR_INFO;
typedef struct {
    COORD dwSize;
    COORD dwCursorPosition;
    uint16_t wAttributes;
    SMALL_RECT srWindow;
    COORD dwMaximumWindowSize;
} CONSOLE_SCREEN_BUFFER_INFO;
typedef struct {
    uint16_t EventType;
    uint16_t pad;
    union {
        struct {
            BOOL bKeyDown;
            uint16_t wRepeatCount, wVirtualKeyCode, wVirtualScanCode, UnicodeChar;
            DWORD dwControlKeyState;
        } Key;
        COORD Size;
        uint8_t raw[16];
    } Event;
} INPUT_RECORD;

#define STD_INPUT ((DWORD)-10)
#define STD_OUTPUT ((DWORD)-11)
#define STD_ERROR ((DWORD)-12)
#define INFINITE 0xFFFFFFFFu
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define KEY_EVENT 1
#define WINDOW_BUFFER_SIZE_EVENT 4
#define ENABLE_PROCESSED_INPUT 1
#define ENABLE_WINDOW_INPUT 8
#define LEFT_ALT 2
#define LEFT_CTRL 8
#define SHIFT 0x10

/* Handles are positive ints that are no file descriptors. */
#define H_INPUT 0x40000000
#define H_BUFFER 0x40000100
#define H_SEMAPHORE 0x40001000
#define MAX_BUFFERS 64
#define MAX_SEMAPHORES 64
#define MAX_RECORDS 1024
#define BLANK_ATTR 7

typedef struct {
    int used, w, h;
    CHAR_INFO *cells;
    COORD cur;
    SMALL_RECT win;
    uint16_t attr;
} BUFFER;

typedef struct {
    uint32_t cp;
    int more, esc;
} STREAM;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t g_once = PTHREAD_ONCE_INIT;
static BUFFER g_bufs[MAX_BUFFERS];
static int g_active, g_stdout;
static int g_sems[MAX_SEMAPHORES][2]; /* used, count */
static int g_nsems;
static INPUT_RECORD g_recs[MAX_RECORDS];
static int g_rec_head, g_nrecs;
static uint8_t g_inbuf[256];
static int g_ninbuf, g_in_eof;
static DWORD g_in_mode = 7;
static int g_tw = 80, g_th = 25;
static int g_tty_in, g_tty_out, g_raw, g_started, g_restored;
static struct termios g_orig_termios;
static int g_term = 1, g_saved_err = 2, g_pipe_out = -1, g_pipe_err = -1, g_life = -1, g_wake[2];
static STREAM g_stream_out, g_stream_err;
static CHAR_INFO *g_shadow;
static char *g_draw;
static size_t g_ndraw, g_draw_cap;

/* ---- screen buffers ---- */

static void blank(CHAR_INFO *c, int n)
{
    for (int i = 0; i < n; i++) { c[i].ch = ' '; c[i].attr = BLANK_ATTR; }
}

static int new_buffer(int w, int h)
{
    for (int i = 0; i < MAX_BUFFERS; i++) {
        if (g_bufs[i].used) continue;
        BUFFER *b = &g_bufs[i];
        b->used = 1; b->w = w; b->h = h; b->attr = BLANK_ATTR;
        b->cells = malloc(sizeof(CHAR_INFO) * w * h);
        blank(b->cells, w * h);
        b->cur.X = b->cur.Y = 0;
        b->win.Left = b->win.Top = 0;
        b->win.Right = (int16_t)((w < g_tw ? w : g_tw) - 1);
        b->win.Bottom = (int16_t)((h < g_th ? h : g_th) - 1);
        return i;
    }
    return -1;
}

static BUFFER *buffer_of(HANDLE h)
{
    long i = (long)h - H_BUFFER;
    return (i >= 0 && i < MAX_BUFFERS && g_bufs[i].used) ? &g_bufs[i] : NULL;
}

/* Keeps the window inside the buffer, moving it before shrinking it. */
static void clamp_window(BUFFER *b)
{
    int ww = b->win.Right - b->win.Left + 1, wh = b->win.Bottom - b->win.Top + 1;
    if (ww > b->w) ww = b->w;
    if (wh > b->h) wh = b->h;
    if (b->win.Left + ww > b->w) b->win.Left = (int16_t)(b->w - ww);
    if (b->win.Top + wh > b->h) b->win.Top = (int16_t)(b->h - wh);
    if (b->win.Left < 0) b->win.Left = 0;
    if (b->win.Top < 0) b->win.Top = 0;
    b->win.Right = (int16_t)(b->win.Left + ww - 1);
    b->win.Bottom = (int16_t)(b->win.Top + wh - 1);
}

/* The window follows the cursor, as the console's does. */
static void show_cursor_row(BUFFER *b)
{
    int wh = b->win.Bottom - b->win.Top;
    if (b->cur.Y > b->win.Bottom) { b->win.Bottom = b->cur.Y; b->win.Top = (int16_t)(b->cur.Y - wh); }
    if (b->cur.Y < b->win.Top) { b->win.Top = b->cur.Y; b->win.Bottom = (int16_t)(b->cur.Y + wh); }
}

/* ---- drawing the active buffer on the terminal ---- */

static void out(const char *s, size_t n)
{
    if (g_ndraw + n > g_draw_cap) {
        g_draw_cap = (g_ndraw + n) * 2;
        g_draw = realloc(g_draw, g_draw_cap);
    }
    memcpy(g_draw + g_ndraw, s, n);
    g_ndraw += n;
}

static void outf(const char *fmt, int a, int b)
{
    char tmp[32];
    out(tmp, (size_t)snprintf(tmp, sizeof tmp, fmt, a, b));
}

static void flush_draw(void)
{
    size_t done = 0;
    while (done < g_ndraw) {
        ssize_t n = write(g_term, g_draw + done, g_ndraw - done);
        if (n <= 0 && errno != EINTR) break;
        if (n > 0) done += (size_t)n;
    }
    g_ndraw = 0;
}

static int utf8(uint32_t c, char *s)
{
    if (c < 0x80) { s[0] = (char)c; return 1; }
    if (c < 0x800) { s[0] = (char)(0xC0 | c >> 6); s[1] = (char)(0x80 | (c & 0x3F)); return 2; }
    if (c >= 0xD800 && c < 0xE000) { s[0] = '?'; return 1; }
    s[0] = (char)(0xE0 | c >> 12); s[1] = (char)(0x80 | ((c >> 6) & 0x3F)); s[2] = (char)(0x80 | (c & 0x3F));
    return 3;
}

/* Windows colour order (blue 1, green 2, red 4) to ANSI order (red 1, green 2, blue 4). */
static int ansi(int c)
{
    return ((c & 1) << 2) | (c & 2) | ((c & 4) >> 2);
}

static void invalidate(void)
{
    free(g_shadow);
    g_shadow = malloc(sizeof(CHAR_INFO) * g_tw * g_th);
    for (int i = 0; i < g_tw * g_th; i++) { g_shadow[i].ch = 0xFFFF; g_shadow[i].attr = -1; }
}

/* Writes the cells of the active window that changed since the last draw, then the cursor. */
static void draw(void)
{
    if (!g_tty_out || !g_started || g_restored) return;
    BUFFER *b = &g_bufs[g_active];
    int attr = -1, px = -1, py = -1;
    for (int y = 0; y < g_th; y++) {
        for (int x = 0; x < g_tw; x++) {
            int bx = b->win.Left + x, by = b->win.Top + y;
            CHAR_INFO c = { ' ', BLANK_ATTR };
            if (bx < b->w && by < b->h && bx <= b->win.Right && by <= b->win.Bottom)
                c = b->cells[by * b->w + bx];
            CHAR_INFO *s = &g_shadow[y * g_tw + x];
            if (s->ch == c.ch && s->attr == c.attr) continue;
            *s = c;
            if (px != x || py != y) outf("\x1b[%d;%dH", y + 1, x + 1);
            if (c.attr != attr) {
                attr = c.attr;
                int fg = attr & 0xF, bg = (attr >> 4) & 0xF;
                outf("\x1b[0;%d;%dm", (fg & 8 ? 90 : 30) + ansi(fg), (bg & 8 ? 100 : 40) + ansi(bg));
            }
            char u[4];
            out(u, (size_t)utf8(c.ch < 0x20 ? ' ' : c.ch, u));
            px = x + 1; py = y;
        }
    }
    int cx = b->cur.X - b->win.Left, cy = b->cur.Y - b->win.Top;
    if (cx >= 0 && cy >= 0 && cx < g_tw && cy < g_th) {
        outf("\x1b[%d;%dH", cy + 1, cx + 1);
        out("\x1b[?25h", 6);
    } else {
        out("\x1b[?25l", 6);
    }
    flush_draw();
}

/* ---- text written to descriptors 1 and 2 ---- */

static void newline(BUFFER *b)
{
    b->cur.X = 0;
    if (++b->cur.Y >= b->h) {
        memmove(b->cells, b->cells + b->w, sizeof(CHAR_INFO) * b->w * (b->h - 1));
        blank(b->cells + b->w * (b->h - 1), b->w);
        b->cur.Y = (int16_t)(b->h - 1);
    }
}

static void put_char(BUFFER *b, uint32_t c)
{
    switch (c) {
    case '\r': b->cur.X = 0; return;
    case '\n': newline(b); return;
    case '\t': b->cur.X = (int16_t)((b->cur.X / 8 + 1) * 8); if (b->cur.X >= b->w) b->cur.X = (int16_t)(b->w - 1); return;
    case '\b': if (b->cur.X > 0) b->cur.X--; return;
    }
    if (c < 0x20) return;
    if (b->cur.X >= b->w) newline(b);
    CHAR_INFO *cell = &b->cells[b->cur.Y * b->w + b->cur.X];
    cell->ch = (uint16_t)(c > 0xFFFF ? 0xFFFD : c);
    cell->attr = (int16_t)b->attr;
    b->cur.X++;
}

/* UTF-8 text with escape sequences skipped: ESC [ ... final, ESC ] ... BEL or ST, ESC x. */
static void write_text(STREAM *s, BUFFER *b, const uint8_t *p, ssize_t n)
{
    for (ssize_t i = 0; i < n; i++) {
        uint8_t c = p[i];
        if (s->esc == 1) { s->esc = c == '[' ? 2 : c == ']' ? 3 : 0; continue; }
        if (s->esc == 2) { if (c >= 0x40 && c <= 0x7E) s->esc = 0; continue; }
        if (s->esc == 3) { if (c == 7) s->esc = 0; else if (c == 0x1B) s->esc = 4; continue; }
        if (s->esc == 4) { s->esc = c == '\\' ? 0 : 3; continue; }
        if (c == 0x1B) { s->esc = 1; s->more = 0; continue; }
        if (s->more > 0 && (c & 0xC0) == 0x80) {
            s->cp = (s->cp << 6) | (c & 0x3F);
            if (--s->more == 0) put_char(b, s->cp);
            continue;
        }
        s->more = 0;
        if (c < 0x80) put_char(b, c);
        else if ((c & 0xE0) == 0xC0) { s->cp = c & 0x1F; s->more = 1; }
        else if ((c & 0xF0) == 0xE0) { s->cp = c & 0x0F; s->more = 2; }
        else if ((c & 0xF8) == 0xF0) { s->cp = c & 0x07; s->more = 3; }
    }
    show_cursor_row(b);
}

/* Moves what the pipes hold into the buffers; called with the lock held. */
static int drain(void)
{
    uint8_t tmp[4096];
    int any = 0;
    ssize_t n;
    while (g_pipe_out >= 0 && (n = read(g_pipe_out, tmp, sizeof tmp)) > 0) { write_text(&g_stream_out, &g_bufs[g_stdout], tmp, n); any = 1; }
    while (g_pipe_err >= 0 && (n = read(g_pipe_err, tmp, sizeof tmp)) > 0) { write_text(&g_stream_err, &g_bufs[0], tmp, n); any = 1; }
    return any;
}

static void *pipe_reader(void *arg)
{
    (void)arg;
    struct pollfd fds[2] = { { g_pipe_out, POLLIN, 0 }, { g_pipe_err, POLLIN, 0 } };
    for (;;) {
        if (poll(fds, 2, -1) < 0 && errno != EINTR) return NULL;
        pthread_mutex_lock(&g_lock);
        if (drain()) draw();
        pthread_mutex_unlock(&g_lock);
    }
}

/* ---- the terminal, taken and given back ---- */

static void set_raw(int raw)
{
    if (!g_tty_in || raw == g_raw) return;
    struct termios t = g_orig_termios;
    if (raw) {
        t.c_iflag &= ~(unsigned)(IXON | ICRNL | INLCR | IGNCR | BRKINT | ISTRIP);
        t.c_lflag &= ~(unsigned)(ICANON | ECHO | ISIG | IEXTEN);
        t.c_cc[VMIN] = 1;
        t.c_cc[VTIME] = 0;
    }
    tcsetattr(0, TCSANOW, &t);
    g_raw = raw;
}

static void restore(void)
{
    if (!g_started || g_restored) return;
    drain();
    g_restored = 1;
    write(g_life, "", 1);
    set_raw(0);
    if (g_tty_out) write(g_term, "\x1b[>4m\x1b[0m\x1b[?25h\x1b[?1049l", 24);
    dup2(g_term, 1);
    dup2(g_saved_err, 2);
    BUFFER *b = &g_bufs[0];
    int last = -1;
    for (int y = 0; y < b->h; y++)
        for (int x = 0; x < b->w; x++)
            if (b->cells[y * b->w + x].ch != ' ' && b->cells[y * b->w + x].ch != 0) last = y;
    for (int y = 0; y <= last; y++) {
        int right = b->w;
        while (right > 0 && (b->cells[y * b->w + right - 1].ch == ' ' || b->cells[y * b->w + right - 1].ch == 0)) right--;
        for (int x = 0; x < right; x++) {
            char u[4];
            out(u, (size_t)utf8(b->cells[y * b->w + x].ch ? b->cells[y * b->w + x].ch : ' ', u));
        }
        out("\n", 1);
    }
    flush_draw();
}

static void on_exit_restore(void)
{
    pthread_mutex_lock(&g_lock);
    restore();
    pthread_mutex_unlock(&g_lock);
}

/* The guard process: passes what is written to 2 on to the program and keeps its last 64 KiB.
   When the program ends without telling it (a crash), it gives the terminal back and prints
   that. It only calls what is safe after a fork in a program with threads. */
static void guard(int err, int fwd, int life)
{
    static char tail[65536], buf[4096];
    size_t used = 0;
    int keep[] = { err, fwd, life, g_term }, from = 3;
    for (int i = 0; i < 4; i++)
        for (int j = i + 1; j < 4; j++)
            if (keep[j] < keep[i]) { int t = keep[i]; keep[i] = keep[j]; keep[j] = t; }
    for (int i = 0; i < 4; i++) { if (keep[i] > from) close_range((unsigned)from, (unsigned)keep[i] - 1, 0); from = keep[i] + 1; }
    close_range((unsigned)from, ~0u, 0);
    /* The runtime's handlers write to its own pipes, which are closed here. */
    for (int sig = 1; sig < NSIG; sig++) signal(sig, SIG_DFL);
    signal(SIGINT, SIG_IGN);
    signal(SIGQUIT, SIG_IGN);
    signal(SIGPIPE, SIG_IGN);
    fcntl(fwd, F_SETFL, O_NONBLOCK);
    struct pollfd fds[2] = { { err, POLLIN, 0 }, { life, POLLIN, 0 } };
    for (;;) {
        if (poll(fds, 2, -1) < 0) continue;
        if (fds[0].revents) {
            ssize_t n = read(err, buf, sizeof buf);
            if (n <= 0) { fds[0].fd = -1; continue; }
            write(fwd, buf, (size_t)n);
            if (used + (size_t)n > sizeof tail) { memmove(tail, tail + n, used - (size_t)n); used -= (size_t)n; }
            memcpy(tail + used, buf, (size_t)n);
            used += (size_t)n;
        } else if (fds[1].revents) {
            if (read(life, buf, 1) > 0) _exit(0);
            if (g_tty_in) tcsetattr(0, TCSANOW, &g_orig_termios);
            if (g_tty_out) write(g_term, "\x1b[>4m\x1b[0m\x1b[?25h\x1b[?1049l", 24);
            fcntl(err, F_SETFL, O_NONBLOCK);
            ssize_t n;
            write(g_term, tail, used);
            while ((n = read(err, buf, sizeof buf)) > 0) write(g_term, buf, (size_t)n);
            _exit(0);
        }
    }
}

static void terminal_size(int *w, int *h)
{
    struct winsize ws;
    if (g_tty_out && ioctl(g_term, TIOCGWINSZ, &ws) == 0 && ws.ws_col > 0 && ws.ws_row > 0) { *w = ws.ws_col; *h = ws.ws_row; }
}

static void init(void)
{
    g_tty_in = isatty(0);
    g_tty_out = isatty(1);
    if (g_tty_in) tcgetattr(0, &g_orig_termios);
    terminal_size(&g_tw, &g_th);
    g_active = g_stdout = new_buffer(g_tw, g_th);
    pipe2(g_wake, O_CLOEXEC | O_NONBLOCK);
}

/* From here on descriptors 1 and 2 are pipes read into the buffers; the terminal is drawn on. */
static void start(void)
{
    int out_pipe[2], err_pipe[2], fwd[2], life[2];
    g_started = 1;
    g_term = fcntl(1, F_DUPFD_CLOEXEC, 3);
    g_saved_err = fcntl(2, F_DUPFD_CLOEXEC, 3);
    pipe2(out_pipe, O_CLOEXEC);
    pipe2(err_pipe, O_CLOEXEC);
    pipe2(fwd, O_CLOEXEC);
    pipe2(life, O_CLOEXEC);
    if (fork() == 0) guard(err_pipe[0], fwd[1], life[0]);
    close(err_pipe[0]);
    close(fwd[1]);
    close(life[0]);
    g_life = life[1];
    dup2(out_pipe[1], 1);
    dup2(err_pipe[1], 2);
    close(out_pipe[1]);
    close(err_pipe[1]);
    g_pipe_out = out_pipe[0];
    g_pipe_err = fwd[0];
    fcntl(g_pipe_out, F_SETFL, O_NONBLOCK);
    fcntl(g_pipe_err, F_SETFL, O_NONBLOCK);
    pthread_t t;
    pthread_create(&t, NULL, pipe_reader, NULL);
    pthread_detach(t);
    atexit(on_exit_restore);
    if (g_tty_out) write(g_term, "\x1b[?1049h\x1b[>4;1m\x1b[2J", 19);
    invalidate();
}

static void lock(void)
{
    pthread_once(&g_once, init);
    pthread_mutex_lock(&g_lock);
}

static BOOL unlock(BOOL r)
{
    pthread_mutex_unlock(&g_lock);
    return r;
}

/* ---- keys ---- */

static void push(INPUT_RECORD *r)
{
    if (g_nrecs == MAX_RECORDS) return;
    g_recs[(g_rec_head + g_nrecs++) % MAX_RECORDS] = *r;
}

static void key(int vk, int ch, DWORD state)
{
    INPUT_RECORD r;
    memset(&r, 0, sizeof r);
    r.EventType = KEY_EVENT;
    r.Event.Key.bKeyDown = 1;
    r.Event.Key.wRepeatCount = 1;
    r.Event.Key.wVirtualKeyCode = (uint16_t)vk;
    r.Event.Key.UnicodeChar = (uint16_t)ch;
    r.Event.Key.dwControlKeyState = state;
    push(&r);
}

/* A character key: letters and digits have their own virtual-key codes (= .NET ConsoleKey). */
static void char_key(uint32_t c, DWORD state)
{
    int vk = 0;
    if (c >= 'a' && c <= 'z') vk = (int)c - 32;
    else if (c >= 'A' && c <= 'Z') { vk = (int)c; state |= SHIFT; }
    else if ((c >= '0' && c <= '9') || c == ' ') vk = (int)c;
    key(vk, (int)(c > 0xFFFF ? 0xFFFD : c), state);
}

static DWORD modifiers(int mod)
{
    int m = mod > 1 ? mod - 1 : 0;
    return (m & 1 ? SHIFT : 0) | (m & 2 ? LEFT_ALT : 0) | (m & 4 ? LEFT_CTRL : 0);
}

/* A key given by its code, as modifyOtherKeys and CSI u send it. */
static void code_key(int code, DWORD state)
{
    if (code == 13) key(0x0D, '\r', state);
    else if (code == 9) key(0x09, '\t', state);
    else if (code == 27) key(0x1B, 0x1B, state);
    else if (code == 127 || code == 8) key(0x08, 8, state);
    else if ((state & LEFT_CTRL) && code >= 'a' && code <= 'z') key(code - 32, code & 0x1F, state);
    else if ((state & LEFT_CTRL) && code >= 'A' && code <= 'Z') key(code, code & 0x1F, state);
    else if ((state & SHIFT) && code >= 'a' && code <= 'z') key(code - 32, code - 32, state);
    else char_key((uint32_t)code, state);
}

static void csi(uint8_t intro, const uint8_t *p, int n, uint8_t final)
{
    int prm[4] = { 0, 0, 0, 0 }, np = 0;
    for (int i = 0; i < n && np < 4; i++) {
        if (p[i] >= '0' && p[i] <= '9') prm[np] = prm[np] * 10 + (p[i] - '0');
        else if (p[i] == ';') np++;
        else return; /* private or intermediate bytes: not a key */
    }
    DWORD state = modifiers(intro == 'O' ? 1 : prm[1]);
    static const char *letters = "ABCDHFPQRS";
    static const int letter_vk[] = { 0x26, 0x28, 0x27, 0x25, 0x24, 0x23, 0x70, 0x71, 0x72, 0x73 };
    const char *l = final ? strchr(letters, final) : NULL;
    if (l) { key(letter_vk[l - letters], 0, state); return; }
    if (final == 'Z') { key(0x09, '\t', SHIFT); return; }
    if (final == 'u') { code_key(prm[0], state); return; }
    if (final != '~') return;
    if (prm[0] == 27) { code_key(prm[2], modifiers(prm[1])); return; }
    static const int tilde_vk[] = { 0, 0x24, 0x2D, 0x2E, 0x23, 0x21, 0x22, 0x24, 0x23, 0, 0,
                                    0x70, 0x71, 0x72, 0x73, 0x74, 0, 0x75, 0x76, 0x77, 0x78, 0x79, 0, 0x7A, 0x7B };
    if (prm[0] > 0 && prm[0] < (int)(sizeof tilde_vk / sizeof tilde_vk[0]) && tilde_vk[prm[0]])
        key(tilde_vk[prm[0]], 0, state);
}

/* Decodes one key from the bytes; returns how many it took, 0 when more bytes are needed. */
static int decode(const uint8_t *p, int n, int final)
{
    uint8_t c = p[0];
    if (c == 0x1B) {
        if (n == 1) { if (final) key(0x1B, 0x1B, 0); return final; }
        if (p[1] == '[' || p[1] == 'O') {
            int i = 2;
            while (i < n && (p[i] < 0x40 || p[i] > 0x7E || (i == 2 && p[1] == '[' && p[i] == '['))) i++;
            if (i >= n) return final ? n : 0;
            csi(p[1], p + 2, i - 2, p[i]);
            return i + 1;
        }
        if (p[1] >= 0x20 && p[1] < 0x7F) { char_key(p[1], LEFT_ALT); return 2; }
        key(0x1B, 0x1B, 0);
        return 1;
    }
    if (c == '\r' || c == '\n') { key(0x0D, '\r', 0); return 1; }
    if (c == '\t') { key(0x09, '\t', 0); return 1; }
    if (c == 0x7F || c == 0x08) { key(0x08, 8, 0); return 1; }
    if (c == 3 && (g_in_mode & ENABLE_PROCESSED_INPUT)) { kill(getpid(), SIGINT); return 1; }
    if (c >= 1 && c <= 26) { key('A' + c - 1, c, LEFT_CTRL); return 1; }
    if (c < 0x20) return 1;
    int len = c < 0x80 ? 1 : (c & 0xE0) == 0xC0 ? 2 : (c & 0xF0) == 0xE0 ? 3 : (c & 0xF8) == 0xF0 ? 4 : 1;
    if (len > n) return final ? n : 0;
    uint32_t cp = len == 1 ? c : (uint32_t)(c & (0x7F >> len));
    for (int i = 1; i < len; i++) cp = (cp << 6) | (p[i] & 0x3F);
    char_key(cp, 0);
    return len;
}

static void decode_input(int final)
{
    int used = 0, k;
    while (used < g_ninbuf && (k = decode(g_inbuf + used, g_ninbuf - used, final)) > 0) used += k;
    memmove(g_inbuf, g_inbuf + used, (size_t)(g_ninbuf - used));
    g_ninbuf -= used;
}

/* A size change: every window takes the new size, and a record tells the program. */
static void check_size(void)
{
    int w = g_tw, h = g_th;
    terminal_size(&w, &h);
    if (w == g_tw && h == g_th) return;
    g_tw = w; g_th = h;
    for (int i = 0; i < MAX_BUFFERS; i++) {
        if (!g_bufs[i].used) continue;
        g_bufs[i].win.Right = (int16_t)(g_bufs[i].win.Left + w - 1);
        g_bufs[i].win.Bottom = (int16_t)(g_bufs[i].win.Top + h - 1);
    }
    if (g_started) { invalidate(); if (g_tty_out) write(g_term, "\x1b[2J", 4); draw(); }
    if (g_in_mode & ENABLE_WINDOW_INPUT) {
        INPUT_RECORD r;
        memset(&r, 0, sizeof r);
        r.EventType = WINDOW_BUFFER_SIZE_EVENT;
        r.Event.Size.X = (int16_t)w;
        r.Event.Size.Y = (int16_t)h;
        push(&r);
    }
}

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* Index of the first signalled handle (taking a semaphore's count), -1 if none, -2 if invalid. */
static int signalled(DWORD n, const HANDLE *h)
{
    for (DWORD i = 0; i < n; i++) {
        if (h[i] == H_INPUT) { if (g_nrecs > 0) return (int)i; continue; }
        long s = (long)h[i] - H_SEMAPHORE;
        if (s < 0 || s >= g_nsems) return -2;
        if (g_sems[s][1] > 0) { g_sems[s][1]--; return (int)i; }
    }
    return -1;
}

/* Waits, with the lock held on entry and exit, reading keys while console input is waited on. */
static DWORD wait_any(DWORD n, const HANDLE *h, DWORD ms)
{
    int input = 0;
    for (DWORD i = 0; i < n; i++) input |= h[i] == H_INPUT;
    set_raw(input);
    long long deadline = ms == INFINITE ? -1 : now_ms() + ms;
    for (;;) {
        int r = signalled(n, h);
        if (r == -2) return WAIT_FAILED;
        if (r >= 0) return (DWORD)r;
        int timeout = g_ninbuf > 0 ? 50 : 250;
        if (deadline >= 0) {
            long long left = deadline - now_ms();
            if (left <= 0) return WAIT_TIMEOUT;
            if (left < timeout) timeout = (int)left;
        }
        struct pollfd fds[2] = { { g_wake[0], POLLIN, 0 }, { input && !g_in_eof ? 0 : -1, POLLIN, 0 } };
        pthread_mutex_unlock(&g_lock);
        int k = poll(fds, 2, timeout);
        pthread_mutex_lock(&g_lock);
        uint8_t tmp[64];
        while (read(g_wake[0], tmp, sizeof tmp) > 0) {}
        if (k > 0 && fds[1].revents) {
            ssize_t got = read(0, g_inbuf + g_ninbuf, sizeof g_inbuf - (size_t)g_ninbuf);
            if (got > 0) g_ninbuf += (int)got;
            else if (got == 0 || errno != EINTR) g_in_eof = 1;
            decode_input(g_in_eof);
        } else if (k == 0 && g_ninbuf > 0) {
            decode_input(1);
        }
        if (input) check_size();
    }
}

/* ---- kernel32 ---- */

HANDLE GetStdHandle(DWORD n)
{
    lock();
    HANDLE h = n == STD_INPUT ? H_INPUT : n == STD_OUTPUT ? H_BUFFER + g_stdout : n == STD_ERROR ? H_BUFFER : -1;
    return unlock(0), h;
}

BOOL SetStdHandle(DWORD n, HANDLE h)
{
    lock();
    BUFFER *b = buffer_of(h);
    if (n != STD_OUTPUT || !b) return unlock(0);
    drain();
    g_stdout = (int)(b - g_bufs);
    return unlock(1);
}

HANDLE CreateConsoleScreenBuffer(DWORD access, DWORD share, void *sa, DWORD flags, void *data)
{
    lock();
    int i = new_buffer(g_tw, g_th);
    return unlock(0), i < 0 ? -1 : H_BUFFER + i;
}

BOOL SetConsoleActiveScreenBuffer(HANDLE h)
{
    lock();
    BUFFER *b = buffer_of(h);
    if (!b) return unlock(0);
    if (!g_started) start();
    drain();
    g_active = (int)(b - g_bufs);
    invalidate();
    draw();
    return unlock(1);
}

BOOL SetConsoleScreenBufferSize(HANDLE h, COORD size)
{
    lock();
    BUFFER *b = buffer_of(h);
    if (!b || size.X <= 0 || size.Y <= 0) return unlock(0);
    drain();
    CHAR_INFO *cells = malloc(sizeof(CHAR_INFO) * size.X * size.Y);
    blank(cells, size.X * size.Y);
    for (int y = 0; y < size.Y && y < b->h; y++)
        memcpy(cells + y * size.X, b->cells + y * b->w, sizeof(CHAR_INFO) * (size.X < b->w ? size.X : b->w));
    free(b->cells);
    b->cells = cells;
    b->w = size.X;
    b->h = size.Y;
    if (b->cur.X >= b->w) b->cur.X = (int16_t)(b->w - 1);
    if (b->cur.Y >= b->h) b->cur.Y = (int16_t)(b->h - 1);
    clamp_window(b);
    if (b == &g_bufs[g_active]) draw();
    return unlock(1);
}

BOOL GetConsoleScreenBufferInfo(HANDLE h, CONSOLE_SCREEN_BUFFER_INFO *info)
{
    lock();
    BUFFER *b = buffer_of(h);
    if (!b) return unlock(0);
    drain();
    info->dwSize.X = (int16_t)b->w;
    info->dwSize.Y = (int16_t)b->h;
    info->dwCursorPosition = b->cur;
    info->wAttributes = b->attr;
    info->srWindow = b->win;
    info->dwMaximumWindowSize.X = (int16_t)(b->w < g_tw ? b->w : g_tw);
    info->dwMaximumWindowSize.Y = (int16_t)(b->h < g_th ? b->h : g_th);
    return unlock(1);
}

BOOL SetConsoleWindowInfo(HANDLE h, BOOL absolute, const SMALL_RECT *rect)
{
    lock();
    BUFFER *b = buffer_of(h);
    if (!b) return unlock(0);
    SMALL_RECT r = *rect;
    if (!absolute) { r.Left += b->win.Left; r.Top += b->win.Top; r.Right += b->win.Right; r.Bottom += b->win.Bottom; }
    if (r.Left < 0 || r.Top < 0 || r.Right < r.Left || r.Bottom < r.Top || r.Right >= b->w || r.Bottom >= b->h) return unlock(0);
    b->win = r;
    if (b == &g_bufs[g_active]) draw();
    return unlock(1);
}

/* Copies between a region of the buffer (inclusive, clipped to the buffer and to the cell array)
   and a cell array of the given size, whose cell at coord is the region's top left. */
static BOOL copy_region(HANDLE h, CHAR_INFO *cells, COORD size, COORD coord, SMALL_RECT *region, int to_buffer)
{
    lock();
    BUFFER *b = buffer_of(h);
    if (!b) return unlock(0);
    drain();
    SMALL_RECT r = *region;
    if (r.Left < 0) r.Left = 0;
    if (r.Top < 0) r.Top = 0;
    if (r.Right > b->w - 1) r.Right = (int16_t)(b->w - 1);
    if (r.Bottom > b->h - 1) r.Bottom = (int16_t)(b->h - 1);
    if (r.Right - r.Left > size.X - coord.X - 1) r.Right = (int16_t)(r.Left + size.X - coord.X - 1);
    if (r.Bottom - r.Top > size.Y - coord.Y - 1) r.Bottom = (int16_t)(r.Top + size.Y - coord.Y - 1);
    for (int y = r.Top; y <= r.Bottom; y++) {
        for (int x = r.Left; x <= r.Right; x++) {
            CHAR_INFO *a = &cells[(coord.Y + y - r.Top) * size.X + coord.X + x - r.Left];
            CHAR_INFO *c = &b->cells[y * b->w + x];
            if (to_buffer) *c = *a; else *a = *c;
        }
    }
    *region = r;
    if (to_buffer && b == &g_bufs[g_active]) draw();
    return unlock(1);
}

BOOL ReadConsoleOutputW(HANDLE h, CHAR_INFO *cells, COORD size, COORD coord, SMALL_RECT *region)
{
    return copy_region(h, cells, size, coord, region, 0);
}

BOOL WriteConsoleOutputW(HANDLE h, CHAR_INFO *cells, COORD size, COORD coord, SMALL_RECT *region)
{
    return copy_region(h, cells, size, coord, region, 1);
}

BOOL SetConsoleCursorPosition(HANDLE h, COORD pos)
{
    lock();
    BUFFER *b = buffer_of(h);
    if (!b || pos.X < 0 || pos.Y < 0 || pos.X >= b->w || pos.Y >= b->h) return unlock(0);
    drain();
    b->cur = pos;
    show_cursor_row(b);
    if (b == &g_bufs[g_active]) draw();
    return unlock(1);
}

BOOL GetConsoleMode(HANDLE h, DWORD *mode)
{
    lock();
    if (h == H_INPUT) *mode = g_in_mode;
    else if (buffer_of(h)) *mode = 3;
    else return unlock(0);
    return unlock(1);
}

BOOL SetConsoleMode(HANDLE h, DWORD mode)
{
    lock();
    if (h == H_INPUT) g_in_mode = mode;
    else if (!buffer_of(h)) return unlock(0);
    return unlock(1);
}

BOOL ReadConsoleInput(HANDLE h, INPUT_RECORD *recs, DWORD n, DWORD *read)
{
    lock();
    if (h != H_INPUT || n == 0) return unlock(0);
    HANDLE in = H_INPUT;
    wait_any(1, &in, INFINITE);
    recs[0] = g_recs[g_rec_head];
    g_rec_head = (g_rec_head + 1) % MAX_RECORDS;
    g_nrecs--;
    *read = 1;
    return unlock(1);
}

HANDLE CreateSemaphore(void *attrs, int initial, int max, const uint16_t *name)
{
    lock();
    if (g_nsems == MAX_SEMAPHORES) return unlock(0), 0;
    g_sems[g_nsems][0] = max;
    g_sems[g_nsems][1] = initial;
    return unlock(0), H_SEMAPHORE + g_nsems++;
}

BOOL ReleaseSemaphore(HANDLE h, int count, int *previous)
{
    lock();
    long s = (long)h - H_SEMAPHORE;
    if (s < 0 || s >= g_nsems || count <= 0 || g_sems[s][1] + count > g_sems[s][0]) return unlock(0);
    if (previous) *previous = g_sems[s][1];
    g_sems[s][1] += count;
    write(g_wake[1], "", 1);
    return unlock(1);
}

DWORD WaitForMultipleObjects(DWORD n, const HANDLE *handles, BOOL all, DWORD ms)
{
    lock();
    DWORD r = wait_any(n, handles, ms);
    pthread_mutex_unlock(&g_lock);
    return r;
}

/* Global memory: a block with its size in front. */
void *GlobalAlloc(DWORD flags, DWORD bytes)
{
    size_t *p = calloc(1, sizeof(size_t) * 2 + bytes);
    if (!p) return NULL;
    p[0] = bytes;
    return p + 2;
}

size_t GlobalSize(void *mem)
{
    return mem ? ((size_t *)mem)[-2] : 0;
}

void *GlobalLock(void *mem)
{
    return mem;
}

BOOL GlobalUnlock(void *mem)
{
    return 0;
}
