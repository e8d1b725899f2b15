/* The librdpbridge C ABI (version 1) that SolraZo.Core/Rdp/RdpNative.cs binds (RdpNative.Bind.cs
 * looks the 16 exports up by these names). The struct layouts mirror RdpbCredentials, RdpbCallbacks and
 * RdpbConfig in IRdpEngine.cs (24 / 80 / 96 bytes on x64). */
#ifndef RDPBRIDGE_H
#define RDPBRIDGE_H
#include <stdint.h>

#define RDPB_ABI_VERSION 1u

typedef struct rdpb_credentials {      /* filled by rdpb_credentials_set, owned by the library */
    char* username;
    char* domain;
    char* password;
} rdpb_credentials;

typedef struct rdpb_callbacks {         /* all called on the engine's own thread, user passed back first */
    void* user;
    void (*connected)(void* user, int32_t width, int32_t height);
    void (*disconnected)(void* user, uint32_t error, const char* error_name, uint32_t info, const char* info_text);
    void (*resized)(void* user, int32_t width, int32_t height);
    void (*painted)(void* user, const uint8_t* frame, int32_t stride, int32_t width, int32_t height,
                    int32_t x, int32_t y, int32_t w, int32_t h);                     /* whole frame, BGRX, + dirty rect */
    void (*pointer)(void* user, const uint8_t* rgba, int32_t width, int32_t height, int32_t hot_x, int32_t hot_y);
    void (*clipboard_text)(void* user, const char* utf8);
    void (*clipboard_files)(void* user, const char* uri_list);
    uint8_t (*authenticate)(void* user, const char* username, const char* domain, uint8_t gateway,
                            rdpb_credentials* out);                                  /* nonzero = out filled */
    int32_t (*verify_certificate)(void* user, const char* host, int32_t port, const char* common_name,
                                  const char* subject, const char* issuer, const char* fingerprint,
                                  uint8_t changed, uint8_t mismatch);                /* 0 reject, 2 accept */
} rdpb_callbacks;

typedef struct rdpb_config {            /* UTF-8, owned by the caller; NULL or "" = not given */
    const char* rdp_file;
    const char* host;                   /* may be "host:port", "[v6]:port" */
    const char* username;               /* may be "DOMAIN\user" */
    const char* password;
    const char* config_path;
    int32_t  width;
    int32_t  height;
    int32_t  scale_percent;
    uint32_t keyboard_layout;
    uint8_t  dynamic_resolution;
    uint8_t  clipboard;
    uint8_t  audio;
    const char* drive_name;
    const char* drive_path;
    const char* gateway_username;
    const char* gateway_password;
} rdpb_config;

typedef struct rdpb_session rdpb_session;

uint32_t      rdpb_abi_version(void);
const char*   rdpb_freerdp_version(void);
rdpb_session* rdpb_create(const rdpb_config* config, const rdpb_callbacks* callbacks);  /* copies both */
uint8_t       rdpb_start(rdpb_session* s);                  /* returns at once, the session runs on its thread */
void          rdpb_stop(rdpb_session* s);                   /* asks the thread to end; does not wait */
void          rdpb_free(rdpb_session* s);                   /* joins the thread: no callback after it returns */
void          rdpb_credentials_set(rdpb_credentials* out, const char* username, const char* domain, const char* password);
void          rdpb_key_scancode(rdpb_session* s, uint8_t code, uint8_t extended, uint8_t down);
void          rdpb_key_unicode(rdpb_session* s, uint16_t utf16_unit);
void          rdpb_key_pause(rdpb_session* s);
void          rdpb_mouse_move(rdpb_session* s, int32_t x, int32_t y);
void          rdpb_mouse_button(rdpb_session* s, int32_t button, uint8_t down, int32_t x, int32_t y);
void          rdpb_mouse_wheel(rdpb_session* s, int32_t delta, uint8_t horizontal, int32_t x, int32_t y);
void          rdpb_focus_in(rdpb_session* s, uint8_t caps_lock, uint8_t num_lock);
uint8_t       rdpb_resize(rdpb_session* s, int32_t width, int32_t height, int32_t scale_percent); /* 0 = refused */
void          rdpb_set_clipboard(rdpb_session* s, const char* text_crlf, const char* uri_list);

#endif
