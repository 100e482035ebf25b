// Stand-in for the maker's Jellyfin client (ixrevik-scorpioplayer-jellyfin-client): no Jellyfin server can be
// had here, so it keeps the io it is given and fails validate, browse and stream URLs saying so.
#include "sp_export.h"
#include "sp_plain.h"
#include "sp_str.h"

namespace {
void* g_io = nullptr;
sprch_handler g_handler = sp::plain_handler("JELLYFIN", "Jellyfin server not available: this build has no Jellyfin client");
}  // namespace

SP_EXPORT const char* spjelly_version() { return "1.0.0"; }
SP_EXPORT int spjelly_set_io(void* io) { g_io = io; return 0; }
SP_EXPORT void* sprch_get() { return &g_handler; }
SP_EXPORT const char* spjelly_last_error() { return sp::ret(sp::last_error()); }
