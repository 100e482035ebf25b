// Stand-in for the maker's SPMS media server client (ixrevik-scorpioplayer-spms-v3-tcp-media-client):
// the maker's SPMS server cannot be had here, so connecting, browsing and reading fail saying so.
#include <string>

#include "sp_export.h"
#include "sp_plain.h"
#include "sp_str.h"

namespace {
const char* kMissing = "SPMS media server not available: this build has no client for the maker's SPMS v3 protocol";
sprch_handler g_handler = sp::plain_handler("SPMS", kMissing);
}  // namespace

SP_EXPORT const char* spms3c_version() { return "1.0.0"; }
SP_EXPORT void* spms3c_sprch() { return &g_handler; }

SP_EXPORT int spms3c_connect(const char* host, int port, int) {
    sp::last_error() = std::string(kMissing) + " (" + (host ? host : "") + ":" + std::to_string(port) + ")";
    return -1;
}
SP_EXPORT void spms3c_disconnect() {}
SP_EXPORT int spms3c_open(const char*) {
    sp::last_error() = "SPMS: not connected";
    return -1;
}
SP_EXPORT int64_t spms3c_size() { return -1; }
SP_EXPORT int spms3c_read_at(int64_t, uint8_t*, int) { return -1; }
SP_EXPORT void spms3c_close() {}
SP_EXPORT const char* spms3c_last_error() { return sp::ret(sp::last_error()); }
