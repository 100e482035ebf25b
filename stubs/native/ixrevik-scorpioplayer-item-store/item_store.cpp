// Stand-in for the maker's item store engine (ixrevik-scorpioplayer-item-store): typed values
// (string, int64) per scope and container, saved as one JSON blob per scope through the C#'s
// file backend (ScorpioPlayer2027ItemStoreBackend) or kept in memory.
#include <cstdint>
#include <map>
#include <mutex>
#include <string>

#include <nlohmann/json.hpp>

#include "sp_export.h"
#include "sp_str.h"

extern "C" typedef struct spis_backend {
    uint32_t struct_size;
    void* ctx;
    int (*load)(void* ctx, int scope, char** data, size_t* len);   // 0 = data, 1 = no file yet
    void (*release)(void* ctx, int scope, char* data);
    int (*save)(void* ctx, int scope, const char* data, size_t len);
} spis_backend;

namespace {

using json = nlohmann::ordered_json;  // keys keep their order: removing one never moves those before it

// The store is one per process and is read from any thread.
std::mutex g_lock;
json g_scopes[2] = {json::object(), json::object()};  // scope -> {container: {key: value}}
std::string g_memory[2];                              // the memory backend's blobs
const spis_backend* g_backend = nullptr;              // nullptr = the memory backend
thread_local std::string t_error;

int fail(std::string why) {
    t_error = std::move(why);
    return -1;
}

// The scope's container (made when create is set), or nullptr.
json* container(int scope, const char* c, bool create) {
    if (scope < 0 || scope > 1 || !c || (!create && !g_scopes[scope].contains(c))) return nullptr;
    return &g_scopes[scope][c];
}

// The container's value for key, or nullptr (with the reason in t_error).
json* find(int scope, const char* c, const char* k) {
    json* con = container(scope, c, false);
    if (!con || !k || !con->contains(k)) {
        fail("no key '" + std::string(k ? k : "") + "' in scope " + std::to_string(scope) + " " + (c ? c : ""));
        return nullptr;
    }
    return &(*con)[k];
}

// Writes the scope (-1: every scope) through the backend (or to the memory blobs); g_lock is held.
int save(int only = -1) {
    int rc = 0;
    for (int scope = 0; scope < 2; scope++) {
        if (only >= 0 && scope != only) continue;
        std::string blob = g_scopes[scope].dump();
        if (!g_backend) g_memory[scope] = blob;
        else if (g_backend->save(g_backend->ctx, scope, blob.c_str(), blob.size()) != 0)
            rc = fail("backend save failed for scope " + std::to_string(scope));
    }
    return rc;
}

int put(int scope, const char* c, const char* k, json v) {
    json* con = container(scope, c, true);
    if (!con || !k) return fail("a scope 0 or 1, a container and a key are required");
    (*con)[k] = std::move(v);
    // Its callers save nothing after a set (a setting from the Settings page or the player menu),
    // so the scope is saved here.
    return save(scope);
}

}  // namespace

SP_EXPORT const char* spis_version() { return "1.0.0"; }

SP_EXPORT int spis_set_backend(const spis_backend* b) {
    if (b && (b->struct_size < sizeof(spis_backend) || !b->load || !b->release || !b->save))
        return fail("spis_set_backend: incomplete backend table");
    std::lock_guard<std::mutex> g(g_lock);
    g_backend = b;
    return 0;
}

SP_EXPORT int spis_use_memory_backend() {
    std::lock_guard<std::mutex> g(g_lock);
    g_backend = nullptr;
    return 0;
}

SP_EXPORT int spis_load() {
    std::lock_guard<std::mutex> g(g_lock);
    int rc = 0;
    for (int scope = 0; scope < 2; scope++) {
        std::string blob;
        if (g_backend) {
            char* data = nullptr;
            size_t len = 0;
            int r = g_backend->load(g_backend->ctx, scope, &data, &len);
            if (r == 0 && data) blob.assign(data, len);
            if (data) g_backend->release(g_backend->ctx, scope, data);
            if (r != 0 && r != 1) { rc = fail("backend load failed for scope " + std::to_string(scope)); continue; }
        } else {
            blob = g_memory[scope];
        }
        json j = blob.empty() ? json::object() : json::parse(blob, nullptr, false);
        if (!j.is_object()) { rc = fail("unreadable store blob for scope " + std::to_string(scope)); continue; }
        g_scopes[scope] = std::move(j);
    }
    return rc;
}

SP_EXPORT int spis_save() {
    std::lock_guard<std::mutex> g(g_lock);
    return save();
}

SP_EXPORT int spis_set_str(int scope, const char* c, const char* k, const char* v) {
    std::lock_guard<std::mutex> g(g_lock);
    return put(scope, c, k, v ? v : "");
}

SP_EXPORT int spis_set_i64(int scope, const char* c, const char* k, int64_t v) {
    std::lock_guard<std::mutex> g(g_lock);
    return put(scope, c, k, v);
}

SP_EXPORT int spis_get_str(int scope, const char* c, const char* k, const char** out) {
    std::lock_guard<std::mutex> g(g_lock);
    json* v = find(scope, c, k);
    if (!v) return -1;
    if (!v->is_string()) return fail(std::string("'") + k + "' is not a string");
    if (out) *out = sp::ret(v->get<std::string>());
    return 0;
}

SP_EXPORT int spis_get_i64(int scope, const char* c, const char* k, int64_t* out) {
    std::lock_guard<std::mutex> g(g_lock);
    json* v = find(scope, c, k);
    if (!v) return -1;
    if (!v->is_number_integer()) return fail(std::string("'") + k + "' is not an integer");
    if (out) *out = v->get<int64_t>();
    return 0;
}

SP_EXPORT int spis_remove(int scope, const char* c, const char* k) {
    std::lock_guard<std::mutex> g(g_lock);
    if (!find(scope, c, k)) return -1;
    container(scope, c, false)->erase(k);
    return save(scope);
}

SP_EXPORT int spis_key_count(int scope, const char* c) {
    std::lock_guard<std::mutex> g(g_lock);
    json* con = container(scope, c, false);
    return con ? (int)con->size() : 0;
}

SP_EXPORT const char* spis_key_at(int scope, const char* c, int i) {
    std::lock_guard<std::mutex> g(g_lock);
    json* con = container(scope, c, false);
    if (!con || i < 0 || i >= (int)con->size()) return sp::ret("");
    auto it = con->begin();
    std::advance(it, i);
    return sp::ret(it.key());
}

// Bookmarks are keys of the roaming scope's "bookmarks" container, next to the resume positions:
// "<media key>#<n>" -> {"media", "type" (0 = point), "start_ms", "label"}.
SP_EXPORT const char* spis_bookmark_add_point(const char* media, int64_t ms, const char* label) {
    if (!media || !*media) { fail("a media key is required"); return sp::ret(""); }
    std::lock_guard<std::mutex> g(g_lock);
    json& con = *container(1, "bookmarks", true);
    std::string key;
    for (size_t n = con.size() + 1; key.empty() || con.contains(key); n++) key = std::string(media) + "#" + std::to_string(n);
    con[key] = {{"media", media}, {"type", 0}, {"start_ms", ms}, {"label", label ? label : ""}};
    // Its callers save nothing after adding a bookmark, so it is saved here.
    save(1);
    return sp::ret(key);
}

SP_EXPORT const char* spis_bookmarks_json(const char* media, int type) {
    std::lock_guard<std::mutex> g(g_lock);
    json out = json::array();
    json* con = container(1, "bookmarks", false);
    if (media && con)
        for (auto& [key, b] : con->items())
            if (b.is_object() && b.value("media", "") == media && (type < 0 || b.value("type", -1) == type)) {
                json e = {{"key", key}};
                e.update(b);
                out.push_back(std::move(e));
            }
    return sp::ret(out.dump());
}

SP_EXPORT const char* spis_last_error() { return sp::ret(t_error); }
