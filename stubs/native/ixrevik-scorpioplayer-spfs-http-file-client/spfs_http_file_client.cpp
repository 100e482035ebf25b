// Stand-in for the maker's SPFS file server client (ixrevik-scorpioplayer-spfs-http-file-client): the
// maker's SPFS server cannot be had here, so it keeps the io it is given and fails validate and browse.
#include <string>

#include "sp_export.h"
#include "sp_str.h"

namespace {
void* g_io = nullptr;
void* g_http = nullptr;
thread_local std::string t_error;

int fail(const char* url) {
    t_error = std::string("SPFS file server not available: this build has no client for the maker's SPFS server (") +
              (url ? url : "") + ")";
    return -1;
}
}  // namespace

SP_EXPORT const char* spfsc_version() { return "1.0.0"; }
SP_EXPORT int spfsc_set_io(void* io) { g_io = io; return 0; }
SP_EXPORT int spfsc_bind_http(void* io, void* http) { g_io = io; g_http = http; return 0; }
SP_EXPORT int spfsc_validate(const char* full_url, int) { return fail(full_url); }
SP_EXPORT int spfsc_folders(const char* full_url) { return fail(full_url); }
SP_EXPORT int spfsc_list(const char* full_url, const char*, const char*) { return fail(full_url); }
SP_EXPORT int spfsc_count() { return 0; }
SP_EXPORT const char* spfsc_item_json(int) { return ""; }
SP_EXPORT const char* spfsc_last_error() { return sp::ret(t_error); }
