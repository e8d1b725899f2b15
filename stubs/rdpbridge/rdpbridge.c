/* Stand-in for librdpbridge, the maker's FreeRDP bridge library, which can't be had here.
 *
 * It exports the ABI in rdpbridge.h that RdpNative binds, but speaks no RDP and opens no socket:
 * each session plays a small remote desktop of its own on its own thread.
 *
 * - rdpb_start returns at once. The thread then asks verify_certificate about a certificate made
 *   for the host it was given (CN = that host, fingerprint = a stable hash of "host:port"; with no
 *   host it reads "full address" from the .rdp file), then asks authenticate when no password came.
 * - The password must equal $RDPBRIDGE_PASSWORD when that is set (any password when it is not);
 *   another ends the session with ERRCONNECT_LOGON_FAILURE. A refused question ends it with
 *   ERRCONNECT_CONNECT_CANCELLED.
 * - Then connected(width, height), a pointer shape (16x16 RGBA arrow, hotspot 0,0) and the first
 *   paint. Every input repaints the whole frame (B,G,R,X bytes):
 *     background  B = x*255/(w-1), G = y*255/(h-1), R = 0x20
 *     cells of 32x32 along the top, black until their input arrives:
 *       0 last key   B = scancode, G = 0xE0 when extended (pause: 0x45, 0xE1), R = 0xFF down / 0x80 up
 *       1 last char  B = low byte, G = high byte of the UTF-16 unit, R = 0xFF
 *       2 wheel      B = vertical notches, G = horizontal notches (running totals, mod 256), R = 0xFF
 *       3 buttons    B = buttons held (bit 0 left, 1 right, 2 middle, 3 X1, 4 X2), R = 0xFF
 *       4 locks      B = 0xFF with Caps Lock, G = 0xFF with Num Lock (from focus_in), R = 0xFF
 *     the pointer: an 8x8 square from its position, white, or red while a button is held.
 * - rdpb_resize (only once connected and with dynamic resolution) takes the size rounded to an even
 *   width; the thread calls resized and paints at that size.
 * - Clipboard text handed over is echoed back through clipboard_text (once connected).
 * - rdpb_stop ends the thread, which calls disconnected exactly once; rdpb_free joins it. */
#include "rdpbridge.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

_Static_assert(sizeof(rdpb_credentials) == 24, "RdpNative.CredentialsSize");
_Static_assert(sizeof(rdpb_callbacks) == 80, "RdpNative.CallbacksSize");
_Static_assert(sizeof(rdpb_config) == 96, "RdpNative.ConfigSize");

/* What the session received, as the desktop shows it. */
struct input {
    int x, y, buttons;
    uint8_t key_code, key_ext, key_down, key_seen;
    uint16_t unit;
    int unit_seen;
    int wheel_v, wheel_h, wheel_seen;
    int caps, num, locks_seen;
};

struct rdpb_session {
    rdpb_config config;          /* strings copied */
    rdpb_callbacks cb;
    pthread_t thread;
    int started;

    pthread_mutex_t lock;        /* guards everything below */
    pthread_cond_t wake;
    int stop;
    int connected;
    unsigned changes;            /* bumped by every input, so the thread repaints */
    int pending_width, pending_height;
    char* pending_text;
    struct input in;

    uint8_t* frame;              /* the thread's own */
    int width, height;
};

#define ERRCONNECT_DNS_NAME_NOT_FOUND 0x00020005u
#define ERRCONNECT_CONNECT_CANCELLED 0x0002000Bu
#define ERRCONNECT_LOGON_FAILURE 0x00020014u

static char* copy(const char* text) { return text ? strdup(text) : NULL; }

static void wipe_free(char* text)
{
    if (text) {
        memset(text, 0, strlen(text));
        free(text);
    }
}

static int given(const char* text) { return text && *text; }

uint32_t rdpb_abi_version(void) { return RDPB_ABI_VERSION; }

const char* rdpb_freerdp_version(void) { return "stand-in (no FreeRDP)"; }

rdpb_session* rdpb_create(const rdpb_config* config, const rdpb_callbacks* callbacks)
{
    if (!config || !callbacks)
        return NULL;
    rdpb_session* s = calloc(1, sizeof *s);
    if (!s)
        return NULL;
    s->config = *config;
    s->config.rdp_file = copy(config->rdp_file);
    s->config.host = copy(config->host);
    s->config.username = copy(config->username);
    s->config.password = copy(config->password);
    s->config.config_path = copy(config->config_path);
    s->config.drive_name = copy(config->drive_name);
    s->config.drive_path = copy(config->drive_path);
    s->config.gateway_username = copy(config->gateway_username);
    s->config.gateway_password = copy(config->gateway_password);
    s->cb = *callbacks;
    pthread_mutex_init(&s->lock, NULL);
    pthread_cond_init(&s->wake, NULL);
    return s;
}

void rdpb_credentials_set(rdpb_credentials* out, const char* username, const char* domain, const char* password)
{
    if (!out)
        return;
    free(out->username);
    free(out->domain);
    wipe_free(out->password);
    out->username = copy(username);
    out->domain = copy(domain);
    out->password = copy(password);
}

/* ---- the session thread ---- */

/* "full address:s:" from the .rdp file (UTF-8 or UTF-16: NUL bytes are skipped). */
static char* address_from_file(const char* path)
{
    FILE* file = path ? fopen(path, "rb") : NULL;
    if (!file)
        return NULL;
    char line[1024];
    size_t n = 0;
    char* found = NULL;
    int c;
    while (!found && (c = fgetc(file)) != EOF) {
        if (c != '\n' && c != '\r') {
            if (c != 0 && n + 1 < sizeof line)
                line[n++] = (char)c;
            continue;
        }
        line[n] = 0;
        n = 0;
        char* text = line;
        while ((unsigned char)*text >= 0x80)   /* a byte-order mark */
            text++;
        if (strncmp(text, "full address:s:", 15) == 0)
            found = strdup(text + 15);
    }
    if (!found && n > 0) {
        line[n] = 0;
        if (strncmp(line, "full address:s:", 15) == 0)
            found = strdup(line + 15);
    }
    fclose(file);
    return found;
}

/* "host", "host:port", "[v6]:port" or a bare IPv6 address. */
static void split_address(char* address, char** host, int* port)
{
    *port = 3389;
    *host = address;
    if (address[0] == '[') {
        char* end = strchr(address, ']');
        if (end) {
            *end = 0;
            *host = address + 1;
            if (end[1] == ':')
                *port = atoi(end + 2);
        }
        return;
    }
    char* colon = strchr(address, ':');
    if (colon && !strchr(colon + 1, ':')) {
        *colon = 0;
        *port = atoi(colon + 1);
    }
}

static void fingerprint(const char* host, int port, char* out)
{
    char key[600];
    snprintf(key, sizeof key, "%s:%d", host, port);
    char* p = out;
    for (int part = 0; part < 4; part++) {
        uint64_t hash = 0xcbf29ce484222325ull ^ (uint64_t)part;
        for (const char* k = key; *k; k++)
            hash = (hash ^ (uint8_t)*k) * 0x100000001b3ull;
        for (int i = 0; i < 8; i++)
            p += sprintf(p, part + i ? ":%02x" : "%02x", (unsigned)((hash >> (56 - 8 * i)) & 0xff));
    }
}

static void fill(rdpb_session* s, int x0, int y0, int w, int h, uint8_t b, uint8_t g, uint8_t r)
{
    for (int y = y0; y < y0 + h && y < s->height; y++)
        for (int x = x0; x < x0 + w && x < s->width; x++) {
            uint8_t* p = s->frame + ((size_t)y * s->width + x) * 4;
            p[0] = b; p[1] = g; p[2] = r; p[3] = 0xff;
        }
}

/* Draws what the session received so far (taken under the lock) and hands the whole frame over. */
static void paint(rdpb_session* s, const struct input* seen)
{
    for (int y = 0; y < s->height; y++)
        for (int x = 0; x < s->width; x++) {
            uint8_t* p = s->frame + ((size_t)y * s->width + x) * 4;
            p[0] = (uint8_t)(x * 255 / (s->width > 1 ? s->width - 1 : 1));
            p[1] = (uint8_t)(y * 255 / (s->height > 1 ? s->height - 1 : 1));
            p[2] = 0x20;
            p[3] = 0xff;
        }
    fill(s, 0, 0, 32 * 5, 32, 0, 0, 0);
    if (seen->key_seen)
        fill(s, 0, 0, 32, 32, seen->key_code, seen->key_ext, seen->key_down ? 0xff : 0x80);
    if (seen->unit_seen)
        fill(s, 32, 0, 32, 32, (uint8_t)(seen->unit & 0xff), (uint8_t)(seen->unit >> 8), 0xff);
    if (seen->wheel_seen)
        fill(s, 64, 0, 32, 32, (uint8_t)(seen->wheel_v / 120), (uint8_t)(seen->wheel_h / 120), 0xff);
    if (seen->buttons)
        fill(s, 96, 0, 32, 32, (uint8_t)seen->buttons, 0, 0xff);
    if (seen->locks_seen)
        fill(s, 128, 0, 32, 32, seen->caps ? 0xff : 0, seen->num ? 0xff : 0, 0xff);
    if (seen->buttons)
        fill(s, seen->x, seen->y, 8, 8, 0, 0, 0xff);
    else
        fill(s, seen->x, seen->y, 8, 8, 0xff, 0xff, 0xff);
    s->cb.painted(s->cb.user, s->frame, s->width * 4, s->width, s->height, 0, 0, s->width, s->height);
}

static int set_size(rdpb_session* s, int width, int height)
{
    uint8_t* frame = realloc(s->frame, (size_t)width * height * 4);
    if (!frame)
        return 0;
    s->frame = frame;
    s->width = width;
    s->height = height;
    return 1;
}

static void send_pointer(rdpb_session* s)
{
    uint8_t arrow[16 * 16 * 4];
    memset(arrow, 0, sizeof arrow);
    for (int y = 0; y < 16; y++)
        for (int x = 0; x <= y / 2 + y / 4 && x < 16; x++) {
            uint8_t* p = arrow + (y * 16 + x) * 4;
            uint8_t edge = (x == 0 || x == y / 2 + y / 4 || y == 15) ? 0xff : 0x00;
            p[0] = p[1] = p[2] = edge;
            p[3] = 0xff;
        }
    s->cb.pointer(s->cb.user, arrow, 16, 16, 0, 0);
}

static int stopping(rdpb_session* s)
{
    pthread_mutex_lock(&s->lock);
    int stop = s->stop;
    pthread_mutex_unlock(&s->lock);
    return stop;
}

static void* run(void* arg)
{
    rdpb_session* s = arg;
    uint32_t error = 0;
    const char* name = "";
    char* address = given(s->config.host) ? strdup(s->config.host) : address_from_file(s->config.rdp_file);
    char* user = copy(s->config.username ? s->config.username : "");
    char* domain = NULL;
    rdpb_credentials typed = { 0 };

    char* host = NULL;
    int port = 3389;
    if (address)
        split_address(address, &host, &port);
    if (!host || !*host) {
        error = ERRCONNECT_DNS_NAME_NOT_FOUND;
        name = "ERRCONNECT_DNS_NAME_NOT_FOUND";
        goto end;
    }

    /* The certificate the host "presents". */
    char print[200], subject[600];
    fingerprint(host, port, print);
    snprintf(subject, sizeof subject, "CN=%s", host);
    if (s->cb.verify_certificate(s->cb.user, host, port, host, subject, "CN=rdpbridge stand-in", print, 0, 0) == 0
        || stopping(s)) {
        error = ERRCONNECT_CONNECT_CANCELLED;
        name = "ERRCONNECT_CONNECT_CANCELLED";
        goto end;
    }

    char* slash = strchr(user, '\\');
    if (slash) {
        *slash = 0;
        domain = strdup(user);
        memmove(user, slash + 1, strlen(slash + 1) + 1);
    }
    const char* password = s->config.password;
    if (!given(password)) {
        if (!s->cb.authenticate(s->cb.user, user, domain ? domain : "", 0, &typed) || stopping(s)) {
            error = ERRCONNECT_CONNECT_CANCELLED;
            name = "ERRCONNECT_CONNECT_CANCELLED";
            goto end;
        }
        password = typed.password ? typed.password : "";
    }
    const char* wanted = getenv("RDPBRIDGE_PASSWORD");
    if (wanted && strcmp(wanted, password) != 0) {
        error = ERRCONNECT_LOGON_FAILURE;
        name = "ERRCONNECT_LOGON_FAILURE";
        goto end;
    }

    int width = s->config.width > 0 ? s->config.width & ~1 : 1024;
    int height = s->config.height > 0 ? s->config.height : 768;
    if (!set_size(s, width, height))
        goto end;
    pthread_mutex_lock(&s->lock);
    s->connected = 1;
    pthread_mutex_unlock(&s->lock);
    s->cb.connected(s->cb.user, width, height);
    send_pointer(s);

    unsigned painted = ~0u;
    for (;;) {
        pthread_mutex_lock(&s->lock);
        while (!s->stop && s->changes == painted && !s->pending_width && !s->pending_text)
            pthread_cond_wait(&s->wake, &s->lock);
        if (s->stop) {
            pthread_mutex_unlock(&s->lock);
            break;
        }
        struct input seen = s->in;
        int new_width = s->pending_width, new_height = s->pending_height;
        char* text = s->pending_text;
        s->pending_width = s->pending_height = 0;
        s->pending_text = NULL;
        painted = s->changes;
        pthread_mutex_unlock(&s->lock);

        if (new_width && set_size(s, new_width, new_height))
            s->cb.resized(s->cb.user, s->width, s->height);
        if (text) {
            s->cb.clipboard_text(s->cb.user, text);
            free(text);
        }
        paint(s, &seen);
    }

end:
    pthread_mutex_lock(&s->lock);
    s->connected = 0;
    pthread_mutex_unlock(&s->lock);
    s->cb.disconnected(s->cb.user, error, name, 0, "");
    free(address);
    free(user);
    free(domain);
    rdpb_credentials_set(&typed, NULL, NULL, NULL);
    return NULL;
}

uint8_t rdpb_start(rdpb_session* s)
{
    if (!s || s->started)
        return 0;
    if (pthread_create(&s->thread, NULL, run, s) != 0)
        return 0;
    s->started = 1;
    return 1;
}

void rdpb_stop(rdpb_session* s)
{
    if (!s)
        return;
    pthread_mutex_lock(&s->lock);
    s->stop = 1;
    pthread_cond_broadcast(&s->wake);
    pthread_mutex_unlock(&s->lock);
}

void rdpb_free(rdpb_session* s)
{
    if (!s)
        return;
    rdpb_stop(s);
    if (s->started)
        pthread_join(s->thread, NULL);
    free((char*)s->config.rdp_file);
    free((char*)s->config.host);
    free((char*)s->config.username);
    wipe_free((char*)s->config.password);
    free((char*)s->config.config_path);
    free((char*)s->config.drive_name);
    free((char*)s->config.drive_path);
    free((char*)s->config.gateway_username);
    wipe_free((char*)s->config.gateway_password);
    free(s->pending_text);
    free(s->frame);
    pthread_cond_destroy(&s->wake);
    pthread_mutex_destroy(&s->lock);
    free(s);
}

/* ---- input, from the caller's thread: recorded, then drawn by the session thread ---- */

#define CHANGE(s, body) do { if (!s) return; pthread_mutex_lock(&s->lock); body; s->changes++; \
    pthread_cond_broadcast(&s->wake); pthread_mutex_unlock(&s->lock); } while (0)

void rdpb_key_scancode(rdpb_session* s, uint8_t code, uint8_t extended, uint8_t down)
{
    CHANGE(s, { s->in.key_code = code; s->in.key_ext = extended ? 0xe0 : 0; s->in.key_down = down != 0; s->in.key_seen = 1; });
}

void rdpb_key_unicode(rdpb_session* s, uint16_t utf16_unit)
{
    CHANGE(s, { s->in.unit = utf16_unit; s->in.unit_seen = 1; });
}

void rdpb_key_pause(rdpb_session* s)
{
    CHANGE(s, { s->in.key_code = 0x45; s->in.key_ext = 0xe1; s->in.key_down = 0; s->in.key_seen = 1; });
}

void rdpb_mouse_move(rdpb_session* s, int32_t x, int32_t y)
{
    CHANGE(s, { s->in.x = x; s->in.y = y; });
}

void rdpb_mouse_button(rdpb_session* s, int32_t button, uint8_t down, int32_t x, int32_t y)
{
    if (button < 0 || button > 4)
        return;
    CHANGE(s, {
        if (down) s->in.buttons |= 1 << button; else s->in.buttons &= ~(1 << button);
        if (down || x || y) { s->in.x = x; s->in.y = y; }
    });
}

void rdpb_mouse_wheel(rdpb_session* s, int32_t delta, uint8_t horizontal, int32_t x, int32_t y)
{
    CHANGE(s, {
        if (horizontal) s->in.wheel_h += delta; else s->in.wheel_v += delta;
        s->in.wheel_seen = 1; s->in.x = x; s->in.y = y;
    });
}

void rdpb_focus_in(rdpb_session* s, uint8_t caps_lock, uint8_t num_lock)
{
    CHANGE(s, { s->in.caps = caps_lock != 0; s->in.num = num_lock != 0; s->in.locks_seen = 1; });
}

uint8_t rdpb_resize(rdpb_session* s, int32_t width, int32_t height, int32_t scale_percent)
{
    (void)scale_percent;
    if (!s || width < 2 || height < 1)
        return 0;
    pthread_mutex_lock(&s->lock);
    int accepted = s->connected && !s->stop && s->config.dynamic_resolution;
    if (accepted) {
        s->pending_width = width & ~1;
        s->pending_height = height;
        pthread_cond_broadcast(&s->wake);
    }
    pthread_mutex_unlock(&s->lock);
    return (uint8_t)accepted;
}

void rdpb_set_clipboard(rdpb_session* s, const char* text_crlf, const char* uri_list)
{
    (void)uri_list;
    if (!s || !text_crlf || !s->config.clipboard)
        return;
    pthread_mutex_lock(&s->lock);
    free(s->pending_text);
    s->pending_text = strdup(text_crlf);
    pthread_cond_broadcast(&s->wake);
    pthread_mutex_unlock(&s->lock);
}
