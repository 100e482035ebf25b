// Plain stand-in for the maker's subtitle fetch engine (ixrevik-scorpioplayer-subtitle-fetch): the
// online subtitle providers cannot be reached from here, so searches find nothing.
#include <cstddef>
#include <cstdint>
#include <mutex>
#include <string>
#include "sp_export.h"
#include "sp_str.h"

namespace {
// Searches and downloads may come from different threads.
std::mutex mu;
void* io = nullptr;
std::string last_error;
}  // namespace

SP_EXPORT const char* spsubfetch_version() { return "1.0.0"; }

SP_EXPORT int spsubfetch_set_io(void* handle) {
    std::lock_guard<std::mutex> g(mu);
    io = handle;
    return 0;
}

// Every search replaces the previous (empty) result set and fails.
SP_EXPORT int spsubfetch_search(const char*, const char*, int64_t, const char* filename, const char*, int) {
    std::lock_guard<std::mutex> g(mu);
    last_error = std::string("subtitle providers unreachable: no online subtitle service in this build (")
        + (filename ? filename : "") + ")";
    return -1;
}

SP_EXPORT int spsubfetch_result_count() { return 0; }
SP_EXPORT int spsubfetch_result_provider(int) { return -1; }
SP_EXPORT const char* spsubfetch_result_filename(int) { return ""; }
SP_EXPORT const char* spsubfetch_result_language(int) { return ""; }
SP_EXPORT const char* spsubfetch_result_ext(int) { return ""; }
SP_EXPORT const char* spsubfetch_result_id(int) { return ""; }

SP_EXPORT int spsubfetch_download(int i) {
    std::lock_guard<std::mutex> g(mu);
    last_error = "no subtitle result " + std::to_string(i) + ": the online subtitle providers are unreachable";
    return -1;
}

SP_EXPORT const uint8_t* spsubfetch_data(int, size_t* len) {
    if (len) *len = 0;
    return nullptr;
}

SP_EXPORT const char* spsubfetch_last_error() {
    std::lock_guard<std::mutex> g(mu);
    return sp::ret(last_error);
}
