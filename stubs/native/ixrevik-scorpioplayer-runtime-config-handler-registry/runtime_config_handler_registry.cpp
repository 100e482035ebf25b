// Stand-in for the maker's runtime-config handler registry
// (ixrevik-scorpioplayer-runtime-config-handler-registry): validates, lists and resolves stream
// URLs for a source by handing its settings to the handler table registered for the settings'
// RuntimeType (the tables the client libraries export, or the C#'s byte copies, sp_tables.h).
#include <cstring>
#include <mutex>
#include <string>
#include <vector>

#include <nlohmann/json.hpp>

#include "sp_export.h"
#include "sp_str.h"
#include "sp_tables.h"

namespace {

std::mutex g_lock;
std::vector<sprch_handler> g_handlers;   // copies of the registered tables (48 bytes)
std::vector<std::string> g_types;        // their runtime types, owned here
void* g_io = nullptr;

// The C# reads the result or the error right after the call, on the same thread.
thread_local std::string t_result, t_error;
thread_local int t_code = 0;

int fail(int code, std::string why) {
    t_code = code;
    t_error = std::move(why);
    return code;
}

// Finds the handler for the settings' RuntimeType; the C# sends "WebDAV" in that spelling and
// every other type in upper case, so the match is exact.
bool find(const char* settings_json, sprch_handler& out, std::string& type) {
    auto j = nlohmann::json::parse(settings_json ? settings_json : "", nullptr, false);
    if (j.is_discarded() || !j.is_object()) { fail(-1, "settings are not a JSON object"); return false; }
    type = j.value("RuntimeType", std::string());
    std::lock_guard<std::mutex> g(g_lock);
    for (size_t i = 0; i < g_types.size(); ++i)
        if (g_types[i] == type) { out = g_handlers[i]; return true; }
    fail(-2, "no handler registered for RuntimeType '" + type + "'");
    return false;
}

// Calls one slot of the handler: its JSON goes to the result, its error text to last_error.
template <typename Call>
int dispatch(const sprch_handler& h, const std::string& type, Call call) {
    char* out = nullptr;
    char* err = nullptr;
    int rc = call(&out, &err);
    t_result = out ? out : "";
    std::string why = err ? err : "";
    if (h.free_str) {
        if (out) h.free_str(h.ctx, out);
        if (err) h.free_str(h.ctx, err);
    }
    if (rc != 0) return fail(rc, why.empty() ? type + " handler failed (" + std::to_string(rc) + ")" : why);
    t_error.clear();
    t_code = 0;
    return 0;
}

}  // namespace

SP_EXPORT const char* sprch_version() { return "1.0.0"; }

SP_EXPORT void sprch_reset() {
    std::lock_guard<std::mutex> g(g_lock);
    g_handlers.clear();
    g_types.clear();
}

SP_EXPORT void sprch_set_io(void* io) {
    std::lock_guard<std::mutex> g(g_lock);
    g_io = io;
}

// Every source type is served by a client library's handler; none is built in.
SP_EXPORT int sprch_register_builtin() { return 0; }

SP_EXPORT int sprch_register(const sprch_handler* h) {
    if (!h || !h->runtime_type) return fail(-1, "sprch_register: handler without a runtime type");
    std::lock_guard<std::mutex> g(g_lock);
    sprch_handler copy;
    std::memcpy(&copy, h, sizeof copy);
    for (size_t i = 0; i < g_types.size(); ++i)
        if (g_types[i] == h->runtime_type) { g_handlers[i] = copy; return 0; }
    g_types.emplace_back(h->runtime_type);
    g_handlers.push_back(copy);
    return 0;
}

SP_EXPORT int sprch_count() {
    std::lock_guard<std::mutex> g(g_lock);
    return (int)g_handlers.size();
}

SP_EXPORT int sprch_validate(const char* settings_json) {
    sprch_handler h;
    std::string type;
    if (!find(settings_json, h, type)) return t_code;
    if (!h.validate) return fail(-8, type + " handler cannot validate");
    return dispatch(h, type, [&](char** out, char** err) { return h.validate(h.ctx, settings_json, out, err); });
}

SP_EXPORT int sprch_list(const char* settings_json, const char* folder_id) {
    sprch_handler h;
    std::string type;
    if (!find(settings_json, h, type)) return t_code;
    if (!h.list) return fail(-8, type + " handler cannot list");
    return dispatch(h, type, [&](char** out, char** err) { return h.list(h.ctx, settings_json, folder_id ? folder_id : "", out, err); });
}

SP_EXPORT int sprch_stream_url(const char* settings_json, const char* entry_json) {
    sprch_handler h;
    std::string type;
    if (!find(settings_json, h, type)) return t_code;
    if (!h.stream_url) return fail(-8, type + " handler cannot resolve stream URLs");
    return dispatch(h, type, [&](char** out, char** err) { return h.stream_url(h.ctx, settings_json, entry_json ? entry_json : "{}", out, err); });
}

SP_EXPORT const char* sprch_result() { return sp::ret(t_result); }
SP_EXPORT const char* sprch_last_error() { return sp::ret(t_error); }
