// Stand-in for the maker's folder-file accessor (ixrevik-scorpioplayer-folder-file-accessor): the
// dispatcher that opens, lists and closes SMB2 / SMB3 / SFTP / NFS sessions through the backend
// tables the client libraries export (or the C#'s byte copies of them, sp_tables.h).
#include <algorithm>
#include <cctype>
#include <cstring>
#include <mutex>
#include <string>
#include <vector>

#include "sp_export.h"
#include "sp_str.h"
#include "sp_tables.h"

namespace {

struct Item {
    std::string name, path, locator;
    int folder = 0;
    int64_t size = -1;
};

// Registered tables are copied (72 bytes), so a C# clone may be freed or reused safely.
std::mutex g_lock;
std::vector<spffa_backend> g_backends;
std::vector<std::string> g_ids;  // the id strings, owned here

// One session per thread: the C# opens, lists and closes on one thread.
struct Session {
    spffa_backend table{};
    void* handle = nullptr;
    bool open = false;
    std::vector<Item> items;
    std::string error;
    int code = 0;
};
thread_local Session t_session;

std::string lower(std::string s) {
    std::transform(s.begin(), s.end(), s.begin(), [](unsigned char c) { return (char)std::tolower(c); });
    return s;
}

int fail(int code, std::string why) {
    t_session.code = code;
    t_session.error = std::move(why);
    return code;
}

int emit(void* ectx, const char* name, const char* path, int is_folder, int64_t size, const char* locator, int64_t) {
    auto* items = static_cast<std::vector<Item>*>(ectx);
    items->push_back(Item{name ? name : "", path ? path : "", locator ? locator : "", is_folder ? 1 : 0, size});
    return 0;
}

std::string backend_error(const spffa_backend& b, const char* err) {
    if (err && *err) return err;
    if (b.last_error) {
        const char* e = b.last_error(b.ctx);
        if (e && *e) return e;
    }
    return "backend failed";
}

}  // namespace

SP_EXPORT void spffa_close();

SP_EXPORT const char* spffa_version() { return "1.0.0"; }

SP_EXPORT void spffa_reset() {
    spffa_close();
    std::lock_guard<std::mutex> g(g_lock);
    g_backends.clear();
    g_ids.clear();
}

SP_EXPORT int spffa_register(const spffa_backend* b) {
    if (!b || !b->id || !b->open || !b->list) return fail(-1, "spffa_register: incomplete backend table");
    std::lock_guard<std::mutex> g(g_lock);
    std::string id = lower(b->id);
    spffa_backend copy;
    std::memcpy(&copy, b, sizeof copy);
    for (size_t i = 0; i < g_ids.size(); ++i)
        if (g_ids[i] == id) { g_backends[i] = copy; return 0; }
    g_ids.push_back(id);
    g_backends.push_back(copy);
    return 0;
}

SP_EXPORT int spffa_backend_count() {
    std::lock_guard<std::mutex> g(g_lock);
    return (int)g_backends.size();
}

SP_EXPORT const char* spffa_backend_id(int i) {
    std::lock_guard<std::mutex> g(g_lock);
    return sp::ret(i >= 0 && i < (int)g_ids.size() ? g_ids[i] : "");
}

SP_EXPORT int spffa_open(const char* backend_id, const char* config_json) {
    spffa_close();
    t_session.error.clear();
    t_session.code = 0;
    std::string id = lower(backend_id ? backend_id : "");
    {
        std::lock_guard<std::mutex> g(g_lock);
        auto it = std::find(g_ids.begin(), g_ids.end(), id);
        if (it == g_ids.end()) return fail(-2, "no backend registered for '" + id + "'");
        t_session.table = g_backends[it - g_ids.begin()];
    }
    char err[512] = {0};
    void* handle = nullptr;
    int rc = t_session.table.open(t_session.table.ctx, config_json ? config_json : "{}", &handle, err, sizeof err);
    if (rc != 0) return fail(rc < 0 ? rc : -3, id + " open failed: " + backend_error(t_session.table, err));
    t_session.handle = handle;
    t_session.open = true;
    return 0;
}

SP_EXPORT int spffa_list(const char* path) {
    if (!t_session.open) return fail(-4, "no open session");
    std::vector<Item> items;
    char err[512] = {0};
    int rc = t_session.table.list(t_session.table.ctx, t_session.handle, path && *path ? path : "/", emit, &items, err, sizeof err);
    if (rc < 0) {
        t_session.items.clear();
        return fail(rc, std::string("list failed: ") + backend_error(t_session.table, err));
    }
    t_session.items = std::move(items);
    t_session.error.clear();
    t_session.code = 0;
    return (int)t_session.items.size();
}

SP_EXPORT int spffa_count() { return (int)t_session.items.size(); }

SP_EXPORT void* spffa_item_at(int i) {
    return i >= 0 && i < (int)t_session.items.size() ? &t_session.items[i] : nullptr;
}

SP_EXPORT const char* spffa_item_name(void* it) { return sp::ret(it ? static_cast<Item*>(it)->name : ""); }
SP_EXPORT const char* spffa_item_path(void* it) { return sp::ret(it ? static_cast<Item*>(it)->path : ""); }
SP_EXPORT const char* spffa_item_locator(void* it) { return sp::ret(it ? static_cast<Item*>(it)->locator : ""); }
SP_EXPORT int spffa_item_is_folder(void* it) { return it ? static_cast<Item*>(it)->folder : 0; }
SP_EXPORT int64_t spffa_item_size(void* it) { return it ? static_cast<Item*>(it)->size : -1; }

SP_EXPORT void spffa_close() {
    if (t_session.open && t_session.table.close) t_session.table.close(t_session.table.ctx, t_session.handle);
    t_session.open = false;
    t_session.handle = nullptr;
    t_session.items.clear();
}

SP_EXPORT const char* spffa_last_error() { return sp::ret(t_session.error); }
SP_EXPORT int spffa_last_code() { return t_session.code; }
