/*
 * ftd2xx.c - stand-in for the FTDI D2XX driver and the PMA5110 USB RF kit (device emulation).
 *
 * This is NOT the FTDI driver. It is a small native library, written for this project from its
 * own callers (src/UsbRfKitLib: FTD2XXNative.cs, I2C/FtdiI2C.cs, MasterBoard.cs, Commands), that
 * exports the D2XX functions the project P/Invokes and emulates, in software:
 *   - the FT2232's MPSSE byte stream on port A (pins, I2C START/STOP, byte and bit transfers),
 *   - the I2C bus with one slave at address 108 (0x6C write / 0x6D read),
 *   - the kit's 8051 MCU (Debug, Program and Normal modes, flash 0x4000-0x587F), and
 *   - a second target MCU behind the "programmer firmware" relay (0xD5-0xD8).
 * Build: gcc -shared -fPIC -O2 -Wall -o libftd2xx.so stubs/ftd2xx.c -lpthread
 *
 * Settings (environment, read when used):
 *   FTD2XX_STUB_DEVICES  comma-separated kits: "SERIAL" (a kit), "SERIAL:blank" (a kit whose user
 *                        EEPROM is blank, all 0xFF), "SERIAL:foreign" (a foreign FTDI dual-port
 *                        device, "Dual RS232 A/B", ID 0x04036010). Unset: one kit "KIT00001".
 *                        Empty: no devices. Read at each FT_CreateDeviceInfoList and FT_OpenEx, and
 *                        at each FT_Write/FT_Read (an unlisted kit gives FT_IO_ERROR).
 *   FTD2XX_STUB_TRACE    file to which one line is appended (and flushed) per I2C message:
 *                        "W 6C 0F" (write frame: address, data), "R 6D 12 34" (read frame),
 *                        "NAK 50" (address not acknowledged), per kit reset "RESET Debug" /
 *                        "RESET Program" / "RESET Normal", and per target reset through the relay
 *                        "TARGET RESET Debug" etc. Bytes are two upper-case hex digits.
 *
 * Choices where the callers leave one open (named here once):
 *   - Every write message to an MCU replaces that MCU's pending answer; reads consume it and are
 *     padded with 0xFF when it is empty. An empty write frame (address only) changes nothing.
 *   - Flash writes AND the data into the flash (bits can only be cleared, as in real flash).
 *   - The Program-mode status accumulates from reset and is cleared when it is read (0xA4); the
 *     status read itself is not counted. Every other Program-mode frame counts as a command.
 *     Counts saturate (errors at 3, commands at 15). A frame whose CRC fails sets bit 0, counts
 *     an error and is not executed; a frame of unknown length or an address outside the flash
 *     sets bit 1 and counts an error. Lock bits (0xA5) are only recorded.
 *   - Run (21) does not move the PC; the next address byte sent to the MCU is NAKed and the MCU
 *     is halted from then on. Single step adds one to the PC.
 *   - RESETN held low keeps the MCU in reset (it NAKs). A kit reset clears the PC, SFRs (SP = 7,
 *     ports 0xFF), status and relay (disabled); IDATA, XDATA and flash are kept.
 *   - Relay status: 0 success, 1 relay disabled, 2 target NAKed, 3 malformed request.
 *   - Kit state (both MCUs, flash, pins) lives for the process, keyed by serial. Handles are never
 *     reused. A port may be opened more than once. Port B opens but does nothing.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
typedef unsigned int DWORD;
typedef unsigned int FT_STATUS;
enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_IO_ERROR = 4,
       FT_INSUFFICIENT_RESOURCES = 5, FT_INVALID_PARAMETER = 6 };

#define MAX_KITS 64
#define MAX_HANDLES 256
#define SERIAL_MAX 32
#define MSG_MAX 300          /* longest I2C write message kept; bytes beyond it are NAKed */
#define ANS_MAX 300          /* longest MCU answer */
#define FLASH_BASE 0x4000
#define FLASH_SIZE 0x1880    /* 0x4000-0x587F */
#define CHIP_REVISION 0x00A2 /* per-kit constant, written by the ROM call and in the EEPROM */
#define I2C_ADDR 108

enum { MODE_DEBUG = 1, MODE_PROGRAM = 2, MODE_NORMAL = 3 };
enum { KIND_KIT, KIND_BLANK, KIND_FOREIGN };
static const char *const mode_names[] = { "Normal", "Debug", "Program", "Normal" };

typedef struct Mcu {
    int mode, running;
    unsigned pc;
    uint8_t sfr[256], idata[256], xdata[256];
    uint8_t flash[FLASH_SIZE], lock;
    uint8_t st_flags, st_err, st_cmd;        /* Program-mode status */
    uint8_t ans[ANS_MAX];                    /* pending answer */
    int alen, apos;
    int relay_on;                            /* programmer firmware relay enabled */
    struct Mcu *target;                      /* MCU behind the relay, or NULL */
} Mcu;

typedef struct Kit {
    char serial[SERIAL_MAX + 1];
    int kind, mpsse;
    uint8_t lo_val, lo_dir, hi_val, hi_dir;  /* last values written by 0x80 / 0x82 */
    int in_frame, nbytes, acked, rw, ack_bit;
    uint8_t msg[MSG_MAX], rd[MSG_MAX];       /* write-frame data / read-frame data (trace) */
    int msglen, rdlen;
    uint8_t *q;                              /* FT_Read queue (MPSSE answers) */
    size_t qlen, qpos, qcap;
    Mcu mcu, target;
} Kit;

typedef struct { char serial[SERIAL_MAX + 1]; int kind; } Listed;
typedef struct { uintptr_t id; int kit, port; } Handle;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Kit *kits[MAX_KITS];
static int nkits;
static Listed snapshot[MAX_KITS];            /* devices as of the last FT_CreateDeviceInfoList */
static int nsnapshot;
static Handle handles[MAX_HANDLES];
static uintptr_t next_handle = 0x5100;

/* ---------------------------------------------------------------- trace, CRC */

static void trace(const char *prefix, int addr, const uint8_t *data, int n)
{
    const char *path = getenv("FTD2XX_STUB_TRACE");
    FILE *f;
    if (!path || !*path || !(f = fopen(path, "a")))
        return;
    fputs(prefix, f);
    if (addr >= 0)
        fprintf(f, " %02X", addr);
    for (int i = 0; i < n; i++)
        fprintf(f, " %02X", data[i]);
    fputc('\n', f);
    fflush(f);
    fclose(f);
}

/* CRC-16, polynomial 0x1021, start 0xFFFF, MSB first (as CrcUtil.CalculateCrc). */
static unsigned crc16(const uint8_t *p, int n)
{
    unsigned crc = 0xFFFF;
    while (n-- > 0) {
        crc ^= (unsigned)*p++ << 8;
        for (int b = 0; b < 8; b++)
            crc = (crc & 0x8000) ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
    }
    return crc;
}

/* A frame followed by its CRC (high byte first) leaves 0. */
static int crc_ok(const uint8_t *p, int n) { return crc16(p, n) == 0; }

/* ---------------------------------------------------------------- device list */

static int parse_devices(Listed *out)
{
    const char *env = getenv("FTD2XX_STUB_DEVICES"), *p;
    int n = 0;
    if (!env)
        env = "KIT00001";
    for (p = env; *p && n < MAX_KITS; p += *p == ',') {
        char tok[SERIAL_MAX + 16];
        size_t len = strcspn(p, ","), t = len;
        const char *s = p;
        p += len;
        while (t && *s == ' ')
            s++, t--;
        while (t && s[t - 1] == ' ')
            t--;
        if (t >= sizeof tok)
            continue;
        memcpy(tok, s, t);
        tok[t] = 0;
        char *colon = strchr(tok, ':');
        int kind = KIND_KIT;
        if (colon) {
            kind = !strcmp(colon + 1, "blank") ? KIND_BLANK
                 : !strcmp(colon + 1, "foreign") ? KIND_FOREIGN : KIND_KIT;
            *colon = 0;
        }
        int dup = !*tok || strlen(tok) > SERIAL_MAX;
        for (int i = 0; i < n && !dup; i++)
            dup = !strcmp(out[i].serial, tok);
        if (dup)
            continue;
        strcpy(out[n].serial, tok);
        out[n++].kind = kind;
    }
    return n;
}

static int is_listed(const Kit *k)
{
    Listed l[MAX_KITS];
    int n = parse_devices(l);
    for (int i = 0; i < n; i++)
        if (!strcmp(l[i].serial, k->serial))
            return 1;
    return 0;
}

/* ---------------------------------------------------------------- MCU */

static void mcu_reset(Mcu *m, int mode)
{
    m->mode = (mode >= MODE_DEBUG && mode <= MODE_NORMAL) ? mode : MODE_NORMAL;
    m->running = 0;
    m->pc = 0;
    memset(m->sfr, 0, sizeof m->sfr);
    m->sfr[0x81] = 0x07;                                   /* SP */
    m->sfr[0x80] = m->sfr[0x90] = m->sfr[0xA0] = m->sfr[0xB0] = 0xFF;  /* P0-P3 */
    m->st_flags = m->st_err = m->st_cmd = 0;
    m->alen = m->apos = 0;
    m->relay_on = 0;
}

static int has_firmware(const Mcu *m) { return !memcmp(m->flash, "PMA Programmer", 14); }

static void answer(Mcu *m, uint8_t b)
{
    if (m->alen < ANS_MAX)
        m->ans[m->alen++] = b;
}

static uint8_t next_answer(Mcu *m) { return m->apos < m->alen ? m->ans[m->apos++] : 0xFF; }

/* The MCU sees its address byte: 1 = ACK. A running target NAKs that access and halts. */
static int mcu_address(Mcu *m)
{
    if (m->running) {
        m->running = 0;
        return 0;
    }
    return m->mode != MODE_NORMAL || has_firmware(m);
}

static void prog_error(Mcu *m, int bit)
{
    m->st_flags |= bit;
    if (m->st_err < 3)
        m->st_err++;
}

static void answer_crc(Mcu *m, int from)
{
    unsigned crc = crc16(m->ans + from, m->alen - from);
    answer(m, crc >> 8);
    answer(m, crc & 0xFF);
}

static const struct { unsigned lo, hi; } sectors[3] = {
    { 0x4000, 0x5800 }, { 0x5800, 0x5840 }, { 0x5840, 0x5880 } };

static void prog_message(Mcu *m, const uint8_t *b, int n)
{
    if (n == 3 && b[0] == 0xA4) {                          /* read status (and clear it) */
        if (!crc_ok(b, n)) {
            prog_error(m, 1);
            return;
        }
        answer(m, m->st_flags | m->st_err << 2 | m->st_cmd << 4);
        answer_crc(m, 0);
        m->st_flags = m->st_err = m->st_cmd = 0;
        return;
    }
    if (m->st_cmd < 15)
        m->st_cmd++;
    if ((n == 4 || n == 36) && !crc_ok(b, n)) {
        prog_error(m, 1);
        return;
    }
    if (n == 4 && (b[0] == 0xA2 || b[0] == 0xA3 || b[0] == 0xA5)) {
        int count = 0;
        for (int s = 0; s < 3; s++) {
            if (!(b[1] >> s & 1))
                continue;
            for (unsigned a = sectors[s].lo; a < sectors[s].hi; a++) {
                if (b[0] == 0xA2)
                    m->flash[a - FLASH_BASE] = 0xFF;
                else
                    count += m->flash[a - FLASH_BASE] != 0xFF;
            }
        }
        if (b[0] == 0xA3) {                                /* check erased */
            answer(m, count > 255 ? 255 : count);
            answer_crc(m, 0);
        } else if (b[0] == 0xA5) {                         /* lock bits: recorded only */
            m->lock |= b[1];
        }
        return;
    }
    if (n == 2 || n == 4 || n == 36) {                     /* line read (2, 4) / line write (36) */
        unsigned addr = b[0] << 8 | b[1];
        int bad = 0;
        for (unsigned i = 0; i < 32; i++) {
            unsigned a = addr + i;
            int in = a >= FLASH_BASE && a < FLASH_BASE + FLASH_SIZE;
            bad |= !in;
            if (n == 36 && in)
                m->flash[a - FLASH_BASE] &= b[2 + i];       /* flash can only clear bits */
            else if (n != 36)
                answer(m, in ? m->flash[a - FLASH_BASE] : 0xFF);
        }
        if (n != 36)
            answer_crc(m, 0);
        if (bad)
            prog_error(m, 2);
        return;
    }
    prog_error(m, 2);                                      /* unknown frame length */
}

static void debug_message(Mcu *m, const uint8_t *b, int n)
{
    if (n == 1 && b[0] == 15) {                            /* read PC */
        answer(m, m->pc >> 8);
        answer(m, m->pc & 0xFF);
    } else if (n == 3 && b[0] == 12) {                     /* set PC */
        m->pc = b[1] << 8 | b[2];
        if (m->pc == 0x3B && m->sfr[0xE0] == 0x0C) {       /* ROM call: chip revision */
            m->idata[6] = CHIP_REVISION >> 8;
            m->idata[7] = CHIP_REVISION & 0xFF;
        }
    } else if (n == 1 && b[0] == 18) {                     /* single step */
        m->pc = (m->pc + 1) & 0xFFFF;
    } else if (n == 1 && b[0] == 21) {                     /* run until the next access */
        m->running = 1;
    } else if (n == 3 && b[0] == 24) {                     /* run to breakpoint: halts there */
        m->pc = b[1] << 8 | b[2];
    } else if (n == 2 && (b[0] == 3 || b[0] == 9 || b[0] == 0x1E)) {
        answer(m, (b[0] == 3 ? m->sfr : b[0] == 9 ? m->idata : m->xdata)[b[1]]);
    } else if (n == 3 && (b[0] == 0 || b[0] == 6 || b[0] == 0x1B)) {
        (b[0] == 0 ? m->sfr : b[0] == 6 ? m->idata : m->xdata)[b[1]] = b[2];
    }
    /* anything else (including the 0xFF 0xFF 0xFF halt poll) only needs the ACK */
}

static void mcu_message(Mcu *m, const uint8_t *b, int n);

/* Relays to the target: writes cmd (if do_write), then answers status + want target bytes. */
static void relay(Mcu *m, const uint8_t *cmd, int n, int want, int do_write)
{
    Mcu *t = m->target;
    if (!m->relay_on) {
        answer(m, 1);
        return;
    }
    if (!t || !mcu_address(t)) {
        answer(m, 2);
        return;
    }
    answer(m, 0);
    if (do_write)
        mcu_message(t, cmd, n);
    for (int i = 0; i < want; i++)
        answer(m, next_answer(t));
}

static void firmware_message(Mcu *m, const uint8_t *b, int n)
{
    if (n == 1 && (b[0] == 0xD1 || b[0] == 0xD2)) {        /* name / version */
        for (int i = b[0] == 0xD1 ? 0 : 14; i < (b[0] == 0xD1 ? 14 : 16); i++)
            answer(m, m->flash[i]);
    } else if (n == 1 && (b[0] == 0xD3 || b[0] == 0xD4)) {
        m->relay_on = b[0] == 0xD3;
    } else if (n == 2 && b[0] == 0xD5 && m->target) {     /* reset the target into mode b[1] */
        char line[32];
        mcu_reset(m->target, b[1]);
        snprintf(line, sizeof line, "TARGET RESET %s", mode_names[m->target->mode]);
        trace(line, -1, NULL, 0);
        answer(m, 0);
    } else if (b[0] == 0xD6 && n >= 2) {                   /* status + n bytes of cmd's answer */
        relay(m, b + 2, n - 2, b[1], 1);
    } else if (b[0] == 0xD7) {                             /* status */
        relay(m, b + 1, n - 1, 0, 1);
    } else if (b[0] == 0xD8 && n == 2) {                   /* status + the target's next n bytes */
        relay(m, NULL, 0, b[1], 0);
    } else if (b[0] >= 0xD5 && b[0] <= 0xD8) {
        answer(m, 3);
    }
}

/* One write message (the data bytes of one write frame) to an MCU that ACKed its address. */
static void mcu_message(Mcu *m, const uint8_t *b, int n)
{
    if (n <= 0)
        return;
    m->alen = m->apos = 0;
    if (m->mode == MODE_DEBUG)
        debug_message(m, b, n);
    else if (m->mode == MODE_PROGRAM)
        prog_message(m, b, n);
    else if (has_firmware(m))
        firmware_message(m, b, n);
}

/* ---------------------------------------------------------------- kits, pins, I2C bus */

static int kit_index(const char *serial, int kind)
{
    for (int i = 0; i < nkits; i++)
        if (!strcmp(kits[i]->serial, serial)) {
            kits[i]->kind = kind;
            return i;
        }
    if (nkits == MAX_KITS)
        return -1;
    Kit *k = calloc(1, sizeof *k);
    if (!k)
        return -1;
    snprintf(k->serial, sizeof k->serial, "%s", serial);
    k->kind = kind;
    memset(k->mcu.flash, 0xFF, FLASH_SIZE);
    memset(k->target.flash, 0xFF, FLASH_SIZE);
    mcu_reset(&k->mcu, MODE_NORMAL);
    mcu_reset(&k->target, MODE_NORMAL);
    k->mcu.target = &k->target;
    kits[nkits] = k;
    return nkits++;
}

/* Low-byte pin levels: driven pins show their value; released SCL, SDA and RESETN are pulled up. */
static uint8_t lo_level(uint8_t val, uint8_t dir) { return (val & dir) | (~dir & 0x13); }

static void qpush(Kit *k, uint8_t b)
{
    if (k->qlen == k->qcap) {
        size_t cap = k->qcap ? k->qcap * 2 : 4096;
        uint8_t *q = realloc(k->q, cap);
        if (!q)
            return;
        k->q = q;
        k->qcap = cap;
    }
    k->q[k->qlen++] = b;
}

/* Ends the current frame: a write frame's bytes are one message to the MCU. */
static void frame_end(Kit *k)
{
    if (k->in_frame && k->acked) {
        if (!k->rw) {
            trace("W", I2C_ADDR, k->msg, k->msglen);
            mcu_message(&k->mcu, k->msg, k->msglen);
        } else {
            trace("R", I2C_ADDR | 1, k->rd, k->rdlen);
        }
    }
    k->in_frame = 0;
}

static void set_low(Kit *k, uint8_t val, uint8_t dir)
{
    uint8_t old = lo_level(k->lo_val, k->lo_dir), now = lo_level(val, dir);
    k->lo_val = val;
    k->lo_dir = dir;
    if ((old & 1) && (now & 1) && (old & 2) && !(now & 2)) {         /* START (or repeated) */
        frame_end(k);
        k->in_frame = 1;
        k->nbytes = k->acked = k->msglen = k->rdlen = 0;
        k->ack_bit = 1;
    } else if ((old & 1) && (now & 1) && !(old & 2) && (now & 2)) {  /* STOP */
        frame_end(k);
    }
    if (!(old & 0x10) && (now & 0x10)) {                             /* RESETN rises */
        char line[32];
        k->in_frame = 0;
        mcu_reset(&k->mcu, now & 3);
        snprintf(line, sizeof line, "RESET %s", mode_names[k->mcu.mode]);
        trace(line, -1, NULL, 0);
    }
}

/* The master sends one byte inside a frame; sets the slave's ACK (0) / NAK (1) bit. */
static void bus_write(Kit *k, uint8_t b)
{
    if (!k->in_frame)
        return;                                   /* dummy bytes of a sleep */
    if (k->nbytes++ == 0) {                       /* address byte */
        k->rw = b & 1;
        k->acked = k->kind != KIND_FOREIGN && (b >> 1) == (I2C_ADDR >> 1) &&
                   (lo_level(k->lo_val, k->lo_dir) & 0x10) && mcu_address(&k->mcu);
        k->ack_bit = !k->acked;
        if (!k->acked)
            trace("NAK", b, NULL, 0);
        return;
    }
    k->ack_bit = 1;
    if (k->acked && !k->rw && k->msglen < MSG_MAX) {
        k->msg[k->msglen++] = b;
        k->ack_bit = 0;
    }
}

/* The master reads one byte: the addressed MCU's next answer byte, or an idle 0xFF. */
static uint8_t bus_read(Kit *k)
{
    if (!k->in_frame || !k->acked || !k->rw)
        return 0xFF;
    uint8_t b = next_answer(&k->mcu);
    if (k->rdlen < MSG_MAX)
        k->rd[k->rdlen++] = b;
    return b;
}

/* Runs the MPSSE commands of one FT_Write buffer (FtdiI2C sends whole commands per write). */
static void mpsse(Kit *k, const uint8_t *p, size_t n)
{
    size_t i = 0;
    while (i < n) {
        uint8_t op = p[i++];
        if (op == 0x80 || op == 0x82 || op == 0x86) {     /* set low / set high / divisor */
            if (i + 2 > n)
                return;
            if (op == 0x80)
                set_low(k, p[i], p[i + 1]);
            else if (op == 0x82)
                k->hi_val = p[i], k->hi_dir = p[i + 1];
            i += 2;
        } else if (op == 0x81) {
            qpush(k, lo_level(k->lo_val, k->lo_dir));
        } else if (op == 0x83) {
            qpush(k, k->hi_val & k->hi_dir);
        } else if (op == 0x84 || op == 0x85 || op == 0x87) {
            /* loopback on/off, send immediate: nothing to answer */
        } else if (op < 0x80 && (op & 0x70)) {            /* data shifting command */
            int tms = op & 0x40, wr = (op & 0x10) || tms, rd = op & 0x20;
            if ((op & 0x02) || tms) {                     /* bit mode: len [data] */
                size_t need = 1 + (wr ? 1 : 0);
                if (i + need > n)
                    return;
                i += need;                                /* a written bit is the master's ACK */
                if (rd)
                    qpush(k, k->in_frame ? k->ack_bit : 1);
            } else {                                      /* byte mode: lo hi [data...] */
                if (i + 2 > n)
                    return;
                size_t len = (size_t)(p[i] | p[i + 1] << 8) + 1;
                i += 2;
                if (wr) {
                    if (len > n - i)
                        len = n - i;
                    for (size_t j = 0; j < len; j++)
                        bus_write(k, p[i + j]);
                    i += len;
                }
                if (rd)
                    for (size_t j = 0; j < len; j++)
                        qpush(k, bus_read(k));
            }
        } else {                                          /* unknown opcode: "bad command" */
            qpush(k, 0xFA);
            qpush(k, op);
        }
    }
}

/* ---------------------------------------------------------------- D2XX exports */

static Handle *find_handle(void *h)
{
    for (int i = 0; h && i < MAX_HANDLES; i++)
        if (handles[i].id == (uintptr_t)h)
            return &handles[i];
    return NULL;
}

#define BEGIN(h) Handle *hd; pthread_mutex_lock(&lock); \
    if (!(hd = find_handle(h))) { pthread_mutex_unlock(&lock); return FT_INVALID_HANDLE; } \
    Kit *k = kits[hd->kit]; (void)k
#define END(st) do { pthread_mutex_unlock(&lock); return (st); } while (0)

static void describe(const Listed *l, int port, char *serial, char *desc)
{
    snprintf(serial, SERIAL_MAX + 2, "%.32s%c", l->serial, 'A' + port);
    snprintf(desc, 64, "%s %c", l->kind == KIND_FOREIGN ? "Dual RS232" : "PMA5110 USB RF KIT",
             'A' + port);
}

EXPORT FT_STATUS FT_CreateDeviceInfoList(DWORD *numDevs)
{
    pthread_mutex_lock(&lock);
    nsnapshot = parse_devices(snapshot);
    for (int i = 0; i < nsnapshot; i++)
        kit_index(snapshot[i].serial, snapshot[i].kind);   /* fixes each kit's location ids */
    if (numDevs)
        *numDevs = 2 * nsnapshot;
    END(FT_OK);
}

EXPORT FT_STATUS FT_GetDeviceInfoDetail(DWORD index, DWORD *flags, DWORD *type, DWORD *id,
                                        DWORD *locId, char *serialNumber, char *description,
                                        void **ftHandle)
{
    char serial[SERIAL_MAX + 2], desc[64];
    pthread_mutex_lock(&lock);
    if (index >= 2u * nsnapshot)
        END(FT_DEVICE_NOT_FOUND);
    const Listed *l = &snapshot[index / 2];
    int port = index % 2, ki = kit_index(l->serial, l->kind);
    describe(l, port, serial, desc);
    if (flags) *flags = 0;
    if (type) *type = 4;                                   /* FT2232C */
    if (id) *id = l->kind == KIND_FOREIGN ? 0x04036010 : 0x058B002D;
    if (locId) *locId = (DWORD)(ki + 1) << 4 | (port + 1);
    if (serialNumber)                                      /* NUL-terminated when it fits */
        memcpy(serialNumber, serial, strlen(serial) < 16 ? strlen(serial) + 1 : 16);
    if (description)
        memcpy(description, desc, strlen(desc) + 1);
    if (ftHandle) *ftHandle = NULL;
    END(FT_OK);
}

EXPORT FT_STATUS FT_OpenEx(const char *arg1, DWORD flags, void **ftHandle)
{
    Listed l[MAX_KITS];
    char serial[SERIAL_MAX + 2], desc[64];
    int found = -1, port = 0, slot = -1;
    if (!ftHandle)
        return FT_INVALID_PARAMETER;
    *ftHandle = NULL;
    if (!arg1 || !(flags & 3))
        return FT_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    int n = parse_devices(l);
    for (int i = 0; i < n && found < 0; i++)
        for (int p = 0; p < 2 && found < 0; p++) {
            describe(&l[i], p, serial, desc);
            if (!strcmp(arg1, (flags & 1) ? serial : desc))
                found = i, port = p;
        }
    for (int i = 0; i < MAX_HANDLES && slot < 0; i++)
        if (!handles[i].id)
            slot = i;
    if (found < 0)
        END(FT_DEVICE_NOT_FOUND);
    int ki = kit_index(l[found].serial, l[found].kind);
    if (ki < 0 || slot < 0)
        END(FT_INSUFFICIENT_RESOURCES);
    handles[slot].id = next_handle += 0x10;               /* never reused */
    handles[slot].kit = ki;
    handles[slot].port = port;
    *ftHandle = (void *)handles[slot].id;
    END(FT_OK);
}

EXPORT FT_STATUS FT_Close(void *ftHandle)
{
    BEGIN(ftHandle);
    hd->id = 0;
    END(FT_OK);
}

EXPORT FT_STATUS FT_Read(void *ftHandle, void *buffer, DWORD bytesToRead, DWORD *bytesReturned)
{
    BEGIN(ftHandle);
    size_t avail = k->qlen - k->qpos, n = bytesToRead < avail ? bytesToRead : avail;
    if (bytesReturned)
        *bytesReturned = 0;
    if (hd->port != 0)
        END(FT_OK);
    if (!is_listed(k))
        END(FT_IO_ERROR);
    if (!buffer && n)
        END(FT_INVALID_PARAMETER);
    if (n)
        memcpy(buffer, k->q + k->qpos, n);
    k->qpos += n;
    if (k->qpos == k->qlen)
        k->qpos = k->qlen = 0;
    if (bytesReturned)
        *bytesReturned = (DWORD)n;
    END(FT_OK);
}

EXPORT FT_STATUS FT_Write(void *ftHandle, const void *buffer, DWORD bytesToWrite,
                          DWORD *bytesWritten)
{
    BEGIN(ftHandle);
    if (bytesWritten)
        *bytesWritten = 0;
    if (!buffer && bytesToWrite)
        END(FT_INVALID_PARAMETER);
    if (hd->port == 0) {
        if (!is_listed(k))
            END(FT_IO_ERROR);
        if (k->mpsse)
            mpsse(k, buffer, bytesToWrite);
    }
    if (bytesWritten)
        *bytesWritten = bytesToWrite;
    END(FT_OK);
}

EXPORT FT_STATUS FT_ResetDevice(void *ftHandle)
{
    BEGIN(ftHandle);
    END(FT_OK);
}

EXPORT FT_STATUS FT_Purge(void *ftHandle, DWORD mask)
{
    BEGIN(ftHandle);
    if (hd->port == 0 && (mask & 1))                       /* FT_PURGE_RX */
        k->qpos = k->qlen = 0;
    END(FT_OK);
}

EXPORT FT_STATUS FT_SetBitMode(void *ftHandle, unsigned char mask, unsigned char enable)
{
    BEGIN(ftHandle);
    (void)mask;
    if (hd->port == 0) {
        k->mpsse = enable == 0x02;
        set_low(k, k->lo_val, 0);                          /* a mode change releases the pins */
        k->hi_dir = 0;
    }
    END(FT_OK);
}

EXPORT FT_STATUS FT_SetLatencyTimer(void *ftHandle, unsigned char timer)
{
    BEGIN(ftHandle);
    (void)timer;
    END(FT_OK);
}

EXPORT FT_STATUS FT_EE_UARead(void *ftHandle, unsigned char *data, DWORD dataLength,
                              DWORD *bytesRead)
{
    uint8_t r[24];
    BEGIN(ftHandle);
    if (bytesRead)
        *bytesRead = 0;
    if (!data && dataLength)
        END(FT_INVALID_PARAMETER);
    if (!is_listed(k))
        END(FT_IO_ERROR);
    memset(r, 0xFF, sizeof r);
    if (k->kind == KIND_KIT) {
        uint64_t ticks = 633727584000000000ULL;            /* DateTime 2009-03-16 00:00:00 */
        uint64_t uid = 0xCBF29CE484222325ULL;              /* FNV-1a of the serial, 48 bits */
        for (const char *c = k->serial; *c; c++)
            uid = (uid ^ (uint8_t)*c) * 0x100000001B3ULL;
        const uint32_t tag = 0xCAFEBABE;
        for (int i = 0; i < 4; i++) r[i] = tag >> (8 * i);
        for (int i = 0; i < 8; i++) r[4 + i] = ticks >> (8 * i);
        r[12] = 1;                                         /* board revision 1.2 */
        r[13] = 2;
        r[14] = 3, r[15] = 0;                              /* manufacturer revision 3 */
        r[16] = CHIP_REVISION & 0xFF, r[17] = CHIP_REVISION >> 8;
        for (int i = 0; i < 6; i++) r[18 + i] = uid >> (8 * i);
    }
    DWORD n = dataLength < sizeof r ? dataLength : sizeof r;
    if (n)
        memcpy(data, r, n);
    if (bytesRead)
        *bytesRead = n;
    END(FT_OK);
}

EXPORT FT_STATUS FT_GetLibraryVersion(DWORD *version)
{
    if (!version)
        return FT_INVALID_PARAMETER;
    *version = 0x00030215;
    return FT_OK;
}

EXPORT FT_STATUS FT_GetDriverVersion(void *ftHandle, DWORD *version)
{
    BEGIN(ftHandle);
    if (!version)
        END(FT_INVALID_PARAMETER);
    *version = 0x00020C18;
    END(FT_OK);
}
