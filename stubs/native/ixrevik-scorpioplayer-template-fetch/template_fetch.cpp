// Stand-in for the maker's template fetch engine (ixrevik-scorpioplayer-template-fetch): the maker's
// template update server cannot be had here; it keeps the io it is given and fetches nothing.
#include "sp_export.h"

namespace {
void* g_io = nullptr;
}  // namespace

SP_EXPORT const char* sptf_version() { return "1.0.0"; }
SP_EXPORT int sptf_set_io(void* io) { g_io = io; return 0; }
