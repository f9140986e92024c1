/*
 * Stand-in for the native hidapi library and the USB unit behind it; it is not hidapi.
 * It plays one unit (vendor 0x1E3B) read from the text file that HIDAPI_STUB_FILE names;
 * no variable, or no file, means no unit is attached. The file holds key=value lines:
 *   pid=1258                      product id, in hex
 *   serial=12580001234567         USB serial string
 *   sw=, hw=, net=                texts answered to commands 2, 5 and 6 (\t is a tab)
 *   wifi=                         one Wi-Fi list entry (command 13), a line each
 *   setup=, profile=, antenna=    hex bytes answered to command 3, 11/14 and other commands
 * What is written (setup, profile choice, terminal key) stays for the rest of the process.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define VID 0x1E3B
#define MAXD 1024
#define MAXW 16
#define ACK 6
#define NACK 15

enum { SERIAL, SW, HW, NET, SETUP, PROFILE, ANTENNA, NFIELDS };
static const char *keys[NFIELDS] = { "serial", "sw", "hw", "net", "setup", "profile", "antenna" };

typedef struct { int n; unsigned char b[MAXD]; } blob;
typedef struct { int pid, nwifi; blob f[NFIELDS], wifi[MAXW]; } unit;

static unit u, defaults;
static char upath[1024];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char queue[32][64];
static int qn, qr;
static unsigned char xfer[4096];
static int xn, xtotal, xcmd;
static int terminal;
static unsigned char key;
static void (*callback)(int, int);
static int first, present = -1;

static void load(const char *path, unit *x)
{
    char line[4096], *v;
    FILE *f = fopen(path, "r");
    memset(x, 0, sizeof *x);
    while (f && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (!(v = strchr(line, '=')))
            continue;
        *v++ = 0;
        blob *b = NULL;
        int i, hex = 0;
        if (!strcmp(line, "pid"))
            x->pid = (int)strtol(v, NULL, 16);
        else if (!strcmp(line, "wifi") && x->nwifi < MAXW)
            b = &x->wifi[x->nwifi++];
        for (i = 0; i < NFIELDS; i++)
            if (!strcmp(line, keys[i]))
                b = &x->f[i], hex = i >= SETUP;
        for (; b && *v && b->n < MAXD; v++)
        {
            if (hex && isxdigit((unsigned char)v[0]) && isxdigit((unsigned char)v[1]))
            {
                char h[3] = { v[0], v[1], 0 };
                b->b[b->n++] = (unsigned char)strtol(h, NULL, 16);
                v++;
            }
            else if (!hex && v[0] == '\\' && v[1] == 't')
                b->b[b->n++] = '\t', v++;
            else if (!hex)
                b->b[b->n++] = (unsigned char)*v;
        }
    }
    if (f)
        fclose(f);
}

/* Is a unit attached? The unit is read again when the variable names another file. */
static int attached(void)
{
    const char *p = getenv("HIDAPI_STUB_FILE");
    if (!p || access(p, R_OK) != 0)
        return 0;
    pthread_mutex_lock(&lock);
    if (strcmp(p, upath) != 0)
    {
        load(p, &u);
        defaults = u;
        snprintf(upath, sizeof upath, "%s", p);
        terminal = key = 0;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

static int matches(unsigned short vid, unsigned short pid)
{
    return attached() && (vid == 0 || vid == VID) && (pid == 0 || pid == u.pid);
}

static int le32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | p[3] << 24;
}

static void put(const unsigned char *r)
{
    if (qn < 32)
        memcpy(queue[qn++], r, 64);
}

static void reply(int code, const blob *text)
{
    unsigned char r[64] = { (unsigned char)code };
    if (text)
        memcpy(r + 1, text->b, text->n < 63 ? text->n : 63);
    put(r);
}

/* ACK, 16-bit length and 4 version bytes, then one report per 64 bytes of data. */
static void data(const blob *d)
{
    unsigned char r[64] = { ACK, (unsigned char)d->n, (unsigned char)(d->n >> 8) };
    int v[4] = { 0 }, i;
    sscanf((const char *)u.f[SW].b, "%d.%d.%d.%d", &v[0], &v[1], &v[2], &v[3]);
    for (i = 0; i < 4; i++)
        r[3 + i] = (unsigned char)v[i];
    put(r);
    for (i = 0; i < d->n; i += 64)
    {
        memset(r, 0, 64);
        memcpy(r, d->b + i, d->n - i < 64 ? d->n - i : 64);
        put(r);
    }
}

/* Slot n (from 1) becomes selected (33,67), the other filled slots stored (0x34,0x12). */
static void choose(int n)
{
    unsigned char *p;
    int i;
    for (i = 0; i < 5 && i * 28 + 1 < u.f[PROFILE].n; i++)
    {
        p = u.f[PROFILE].b + i * 28;
        if (i == n - 1)
            p[0] = 33, p[1] = 67;
        else if ((p[0] == 33 && p[1] == 67) || (p[0] == 0x34 && p[1] == 0x12))
            p[0] = 0x34, p[1] = 0x12;
    }
}

static void command(const unsigned char *r)
{
    int arg = r[8];
    switch (r[2])
    {
    case 2: reply(ACK, &u.f[SW]); break;
    case 3: data(&u.f[SETUP]); break;
    case 5: reply(ACK, &u.f[HW]); break;
    case 6: data(&u.f[NET]); break;
    case 7: terminal = arg == 1; reply(ACK, NULL); break;
    case 8: if (terminal) key = (unsigned char)arg; reply(ACK, NULL); break;
    case 9: { unsigned char k[64] = { ACK, key }; key = 0; put(k); } break;
    case 10: u.f[SETUP] = defaults.f[SETUP]; reply(ACK, NULL); break;
    case 11: case 14: data(&u.f[PROFILE]); break;
    case 12: case 15: choose(arg); reply(ACK, NULL); break;
    case 13:
        if (u.f[ANTENNA].n) reply(ACK, NULL);
        else if (arg < u.nwifi) data(&u.wifi[arg]);
        else reply(16, NULL);
        break;
    default:
        if (u.f[ANTENNA].n) data(&u.f[ANTENNA]);
        else reply(24, NULL);
    }
}

/* A setup (4) or firmware (1) write: a 32-bit length, then 64-byte chunks. */
static void chunk(const unsigned char *r)
{
    if (xn + 64 <= (int)sizeof xfer)
        memcpy(xfer + xn, r, 64);
    xn += 64;
    if (xn < xtotal)
        return;
    xtotal = 0;
    int len = le32(xfer + 4);
    if (xcmd == 4 && len != u.f[SETUP].n)
        reply(NACK, NULL);
    else
    {
        if (xcmd == 4)
            memcpy(u.f[SETUP].b, xfer + 8, len);
        reply(ACK, NULL);
    }
}

int hid_init(void) { return 0; }
int hid_exit(void) { return 0; }

void *hid_enumerate(unsigned short vid, unsigned short pid)
{
    return matches(vid, pid) ? calloc(1, 64) : NULL;
}

void hid_free_enumeration(void *devs) { free(devs); }

void *hid_open(unsigned short vid, unsigned short pid, void *serial)
{
    if (!matches(vid, pid))
        return NULL;
    qn = qr = xn = xtotal = 0;
    return &u;
}

void hid_close(void *dev) { }

int hid_write(void *dev, const unsigned char *data, int length)
{
    const unsigned char *r = data + 1;
    if (!xtotal && r[0] == 0x55 && r[1] == 0xAA && (r[2] == 1 || r[2] == 4))
    {
        xcmd = r[2];
        xn = 0;
        xtotal = (le32(r + 4) + 8 + 63) / 64 * 64;
    }
    if (xtotal)
        chunk(r);
    else if (r[0] == 0x55 && r[1] == 0xAA)
        command(r);
    return length;
}

int hid_read_timeout(void *dev, unsigned char *data, int length, int milliseconds)
{
    if (qr >= qn)
        return 0;
    memcpy(data, queue[qr++], length < 64 ? length : 64);
    return length < 64 ? length : 64;
}

/* maxlen counts wide characters of two bytes; like wcsncpy, zeros fill the rest of them. */
int hid_get_serial_number_string(void *dev, unsigned char *str, int maxlen)
{
    int i;
    for (i = 0; i < maxlen; i++)
        str[2 * i] = i < u.f[SERIAL].n && i + 1 < maxlen ? u.f[SERIAL].b[i] : 0, str[2 * i + 1] = 0;
    return 0;
}

void hid_register_connectioncallback(void (*status)(int, int))
{
    callback = status;
    first = 1;
}

/* Calls back on the first kick after registration and whenever the unit came or went. */
void hid_kick_libusb_events(void)
{
    int now = attached();
    int changed = now != present;
    present = now;
    if (callback && (first || changed))
    {
        first = 0;
        callback(now, 0);
    }
}
