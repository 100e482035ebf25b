// Shared by the stand-in libraries: the tables they hand each other through the C#, which
// never looks inside them (the C# only copies the spffa and sprch tables byte for byte, 72 and
// 48 bytes, and overwrites the id / runtime type pointer). Every table that returns memory also
// carries the function that frees it, so no library frees another's allocation.
#pragma once
#include <cstddef>
#include <cstdint>

extern "C" {

// ---- HTTP transport (ixrevik_http_winhttp) and the io over it (ixrevik_io_over_http) ----
typedef struct ixr_http_req {
    const char* method;       // "GET", "PROPFIND", ...
    const char* url;
    const char* headers;      // "Name: value\r\n" lines, or NULL
    const void* body;
    size_t body_len;
    int timeout_ms;           // 0 = the transport's default
    int follow_redirects;
} ixr_http_req;

typedef struct ixr_http_resp {
    int status;               // HTTP status, 0 when no response arrived
    char* headers;            // raw response header block, NUL-terminated
    uint8_t* body;            // body bytes (NUL-terminated for convenience, not counted)
    size_t body_len;
    char* error;              // transport error text when no response arrived
} ixr_http_resp;

typedef struct ixr_http {
    uint32_t struct_size, abi;
    const char* name;
    void* impl;
    int (*send)(struct ixr_http*, const ixr_http_req*, ixr_http_resp*);   // 0 = got a response
    void (*free_resp)(struct ixr_http*, ixr_http_resp*);
} ixr_http;

typedef struct ixr_io {
    uint32_t struct_size, abi;
    ixr_http* http;
    void* user;
    int (*request)(struct ixr_io*, const ixr_http_req*, ixr_http_resp*);
    int (*get)(struct ixr_io*, const char* url, const char* headers, int timeout_ms, ixr_http_resp*);
    int (*read_range)(struct ixr_io*, const char* url, const char* headers, int64_t off, void* buf, size_t n, size_t* got);
    void (*free_resp)(struct ixr_io*, ixr_http_resp*);
} ixr_io;

// ---- spffa backend table (72 bytes on x64, id at +8) ----
typedef int (*spffa_emit_fn)(void* emit_ctx, const char* name, const char* path, int is_folder,
                             int64_t size, const char* locator, int64_t mtime_ms);
typedef struct spffa_backend {
    uint32_t struct_size;     // +0
    uint32_t caps;            // +4
    const char* id;           // +8  "smb2" | "smb3" | "sftp" | "nfs" (overwritten in the C# clone)
    void* ctx;                // +16
    int (*open)(void* ctx, const char* config_json, void** session, char* err, size_t errcap);                       // +24
    int (*list)(void* ctx, void* session, const char* path, spffa_emit_fn emit, void* ectx, char* err, size_t errcap); // +32
    void (*close)(void* ctx, void* session);                                                                          // +40
    int (*locator)(void* ctx, void* session, const char* path, char* out, size_t cap);                                // +48
    void* reserved;                                                                                                   // +56
    const char* (*last_error)(void* ctx);                                                                             // +64
} spffa_backend;

// ---- sprch handler table (48 bytes on x64, runtime_type at +0) ----
typedef struct sprch_handler {
    const char* runtime_type; // +0  "SMB2" ... (overwritten in the C# clone)
    void* ctx;                // +8
    int (*validate)(void* ctx, const char* settings_json, char** out_json, char** out_err);                          // +16
    int (*list)(void* ctx, const char* settings_json, const char* folder_id, char** out_json, char** out_err);       // +24
    int (*stream_url)(void* ctx, const char* settings_json, const char* entry_json, char** out_json, char** out_err); // +32
    void (*free_str)(void* ctx, char* p);                                                                            // +40
} sprch_handler;

}  // extern "C"

static_assert(sizeof(void*) != 8 || sizeof(spffa_backend) == 72, "spffa backend table is 72 bytes on x64");
static_assert(sizeof(void*) != 8 || sizeof(sprch_handler) == 48, "sprch handler table is 48 bytes on x64");
