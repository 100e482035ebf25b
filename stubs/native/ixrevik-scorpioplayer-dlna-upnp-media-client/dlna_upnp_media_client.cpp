// Stand-in for the maker's DLNA/UPnP media client (ixrevik-scorpioplayer-dlna-upnp-media-client): no
// device can be found here, so it keeps the io it is given and fails validate and browse saying so.
#include "sp_export.h"
#include "sp_plain.h"

namespace {
void* g_io = nullptr;
sprch_handler g_handler = sp::plain_handler(
    "DLNA", "DLNA/UPnP media server not available: this build has no device discovery (SSDP) or ContentDirectory client");
}  // namespace

SP_EXPORT const char* spdmc_version() { return "1.0.0"; }
SP_EXPORT int spdmc_set_io(void* io) { g_io = io; return 0; }
SP_EXPORT void* spdmc_sprch() { return &g_handler; }
