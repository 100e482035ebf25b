// Stand-in for the maker's native handler registry (ixrevik-scorpioplayer-native-handler-registry):
// keeps the handlers registered by name and runs one invocation at a time per thread.
//
// An invocation is begun by name, given its item and input slots, then invoked: the handler is
// called back on the calling thread with no lock held (it re-enters this library and the
// template engine) and writes its result, read back afterwards.
#include <map>
#include <mutex>
#include <sstream>
#include <string>
#include <nlohmann/json.hpp>
#include "sp_export.h"
#include "sp_str.h"

using nlohmann::json;

namespace {

typedef int (*spnh_fn)(const char* name, void* ctx);
struct Handler { spnh_fn fn; void* ctx; };

std::mutex mu;
std::map<std::string, Handler> handlers;

struct Invocation {
    std::string name;
    Handler h{nullptr, nullptr};
    json item = json::object();
    std::map<std::string, std::string> in;
    int rc = 0, ok = -1;  // -1: the handler set no ok flag
    std::string message, messageKey;
};
thread_local Invocation cur;

}  // namespace

SP_EXPORT int spnh_init() { return 0; }
SP_EXPORT const char* spnh_version() { return "spnh stand-in 1.0"; }

// Registering a name again replaces its handler.
SP_EXPORT int spnh_register(const char* name, spnh_fn fn, void* ctx) {
    if (!name || !*name || !fn) return -2;
    std::lock_guard<std::mutex> lock(mu);
    handlers[name] = {fn, ctx};
    return 0;
}

SP_EXPORT int spnh_invoke_begin(const char* name) {
    cur = Invocation();
    std::lock_guard<std::mutex> lock(mu);
    auto h = handlers.find(name ? name : "");
    if (h == handlers.end()) return -1;
    cur.name = h->first;
    cur.h = h->second;
    return 0;
}

SP_EXPORT int spnh_arg_set_item(const char* itemJson) {
    json item = json::parse(itemJson ? itemJson : "", nullptr, false);
    if (!item.is_object()) return -2;
    cur.item = std::move(item);
    return 0;
}

SP_EXPORT int spnh_arg_set(const char* key, const char* value) {
    if (!key) return -2;
    cur.in[key] = value ? value : "";
    return 0;
}

SP_EXPORT int spnh_invoke() {
    if (!cur.h.fn) return -1;
    cur.rc = cur.h.fn(cur.name.c_str(), cur.h.ctx);
    if (cur.ok < 0) cur.ok = cur.rc == 0;
    return cur.rc;
}

// A dotted path into the item; a value that is not a string comes back as its JSON text.
SP_EXPORT const char* spnh_item_get(const char* field) {
    const json* v = &cur.item;
    std::stringstream ss(field ? field : "");
    for (std::string seg; std::getline(ss, seg, '.');) {
        if (!v->is_object() || !v->contains(seg)) return sp::ret("");
        v = &(*v)[seg];
    }
    return sp::ret(v->is_string() ? v->get<std::string>() : v->is_null() ? "" : v->dump());
}

SP_EXPORT const char* spnh_in_get(const char* key) {
    auto v = cur.in.find(key ? key : "");
    return sp::ret(v != cur.in.end() ? v->second : "");
}

SP_EXPORT int spnh_result_set_ok(int ok) { cur.ok = ok ? 1 : 0; return 0; }
SP_EXPORT int spnh_result_set_message(const char* key, const char* display) {
    cur.messageKey = key ? key : "";
    cur.message = display ? display : "";
    return 0;
}

SP_EXPORT int spnh_result_ok() { return cur.ok > 0; }
// With only a key set, the key stands for the message.
SP_EXPORT const char* spnh_result_message() { return sp::ret(cur.message.empty() ? cur.messageKey : cur.message); }
SP_EXPORT const char* spnh_result_message_key() { return sp::ret(cur.messageKey); }
// The program's handlers report through ok and message alone: none of them sets an intent, a
// new page or an item (those setters are never called), so there are none to read back.
SP_EXPORT int spnh_result_dismiss() { return 0; }
SP_EXPORT int spnh_result_go_back() { return 0; }
SP_EXPORT int spnh_result_reload() { return 0; }
SP_EXPORT const char* spnh_result_new_page() { return ""; }
SP_EXPORT const char* spnh_result_item() { return ""; }

SP_EXPORT const char* spnh_result_json() {
    json r = {{"name", cur.name}, {"rc", cur.rc}, {"ok", cur.ok > 0}, {"message", cur.message},
              {"messageKey", cur.messageKey}};
    return sp::ret(r.dump());
}
