// Shared by the plain stand-ins (their server, device or service cannot be had here): the
// library's last error, and a sprch handler table whose validate, list and stream_url fail with a
// message naming what is missing and the source's address.
#pragma once
#include <cstdlib>
#include <string>

#include <nlohmann/json.hpp>

#include "sp_str.h"
#include "sp_tables.h"

namespace sp {

inline std::string& last_error() {
    static thread_local std::string e;
    return e;
}

// ctx is the message, a string literal.
inline int plain_fail(void* ctx, const char* settings_json, char** out_err) {
    auto j = nlohmann::json::parse(settings_json ? settings_json : "", nullptr, false);
    std::string where = j.is_object() ? j.value("FullUrl", j.value("UDN", j.value("ServerUrl", std::string()))) : "";
    last_error() = static_cast<const char*>(ctx) + (where.empty() ? "" : " (" + where + ")");
    *out_err = dup(last_error());
    return -1;
}
inline int plain_validate(void* ctx, const char* s, char**, char** err) { return plain_fail(ctx, s, err); }
inline int plain_list(void* ctx, const char* s, const char*, char**, char** err) { return plain_fail(ctx, s, err); }
inline int plain_stream_url(void* ctx, const char* s, const char*, char**, char** err) { return plain_fail(ctx, s, err); }
inline void plain_free(void*, char* p) { std::free(p); }

inline sprch_handler plain_handler(const char* runtime_type, const char* message) {
    return sprch_handler{runtime_type, const_cast<char*>(message), plain_validate, plain_list, plain_stream_url, plain_free};
}

}  // namespace sp
