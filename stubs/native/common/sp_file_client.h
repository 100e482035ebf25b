// Shared by the file-client stand-ins (SMB2, SMB3, SFTP, NFS): the spffa backend and sprch
// handler tables, the one stream connection per process and the stream's file handles, all built
// over one protocol's calls (P below). State lives behind ctx and the handles, never the tables.
#pragma once
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <map>
#include <memory>
#include <mutex>
#include <string>
#include <vector>

#include <nlohmann/json.hpp>

#include "sp_export.h"
#include "sp_str.h"
#include "sp_tables.h"

namespace sp {

struct Entry {
    std::string name;
    bool folder = false;
    int64_t size = -1;
};

// A protocol P gives (each call made under the connection's lock):
//   struct Conn;
//   static const char* kind;                        "SMB2", "SFTP", ...
//   static Conn* connect(const nlohmann::json& settings, std::string& err);   checks the base folder
//   static bool list(Conn*, const std::string& rel, std::vector<Entry>&, std::string& err);
//   static std::string locator(Conn*, const std::string& rel);
//   static void* open(Conn*, const std::string& path, std::string& err);
//   static int64_t size(Conn*, void* file);
//   static int read_at(Conn*, void* file, int64_t off, void* buf, int len);   bytes read, < 0 error
//   static void close(Conn*, void* file);
//   static void disconnect(Conn*);
template <class P>
struct Link {
    std::mutex lock;
    typename P::Conn* conn;
    explicit Link(typename P::Conn* c) : conn(c) {}
    ~Link() { P::disconnect(conn); }
};

// The library's last failure, read by the C# right after the failing call on the same thread.
inline std::string& last_error() {
    static thread_local std::string e;
    return e;
}

inline int fail(const std::string& why, int code = -1) {
    last_error() = why;
    return code;
}

// Settings fields: a missing or mistyped field reads as the fallback.
inline std::string str(const nlohmann::json& j, const char* key) {
    auto it = j.find(key);
    return it != j.end() && it->is_string() ? it->get<std::string>() : "";
}

inline int num(const nlohmann::json& j, const char* key, int fallback) {
    auto it = j.find(key);
    return it != j.end() && it->is_number_integer() ? it->get<int>() : fallback;
}

template <class P>
std::shared_ptr<Link<P>> connect(const char* settings_json) {
    auto j = nlohmann::json::parse(settings_json ? settings_json : "", nullptr, false);
    if (j.is_discarded() || !j.is_object()) { fail(std::string(P::kind) + ": settings are not a JSON object"); return nullptr; }
    std::string why;
    typename P::Conn* c = P::connect(j, why);
    if (!c) { fail(std::string(P::kind) + ": " + why); return nullptr; }
    return std::make_shared<Link<P>>(c);
}

inline std::string trim_slashes(const char* p) {
    std::string s = p ? p : "";
    size_t a = s.find_first_not_of('/'), b = s.find_last_not_of('/');
    return a == std::string::npos ? "" : s.substr(a, b - a + 1);
}

// Lists a folder relative to the base folder; each entry's path is relative to it as well.
template <class P, class Emit>
bool list(Link<P>& l, const char* path, Emit emit) {
    std::string rel = trim_slashes(path), why;
    std::vector<Entry> entries;
    std::lock_guard<std::mutex> g(l.lock);
    if (!P::list(l.conn, rel, entries, why)) { fail(std::string(P::kind) + ": " + why); return false; }
    for (auto& e : entries) {
        std::string p = rel.empty() ? e.name : rel + "/" + e.name;
        emit(e, p, P::locator(l.conn, p));
    }
    return true;
}

// ---- spffa backend ----
template <class P>
int ffa_open(void*, const char* config_json, void** session, char* err, size_t errcap) {
    auto l = connect<P>(config_json);
    if (!l) { std::snprintf(err, errcap, "%s", last_error().c_str()); return -1; }
    *session = new std::shared_ptr<Link<P>>(l);
    return 0;
}

template <class P>
int ffa_list(void*, void* session, const char* path, spffa_emit_fn emit, void* ectx, char* err, size_t errcap) {
    int n = 0;
    bool ok = list(**static_cast<std::shared_ptr<Link<P>>*>(session), path, [&](const Entry& e, const std::string& p, const std::string& loc) {
        emit(ectx, e.name.c_str(), p.c_str(), e.folder ? 1 : 0, e.size, loc.c_str(), 0);
        ++n;
    });
    if (!ok) { std::snprintf(err, errcap, "%s", last_error().c_str()); return -1; }
    return n;
}

template <class P>
void ffa_close(void*, void* session) { delete static_cast<std::shared_ptr<Link<P>>*>(session); }

template <class P>
int ffa_locator(void*, void* session, const char* path, char* out, size_t cap) {
    auto& l = **static_cast<std::shared_ptr<Link<P>>*>(session);
    std::lock_guard<std::mutex> g(l.lock);
    return std::snprintf(out, cap, "%s", P::locator(l.conn, trim_slashes(path)).c_str()) < (int)cap ? 0 : -1;
}

inline const char* ffa_last_error(void*) { return sp::ret(last_error()); }

template <class P>
spffa_backend backend(const char* id) {
    return spffa_backend{sizeof(spffa_backend), 0, id, nullptr, ffa_open<P>, ffa_list<P>, ffa_close<P>, ffa_locator<P>, nullptr, ffa_last_error};
}

// ---- sprch handler: the same calls, answering in JSON; these items play as protocol streams ----

template <class P>
int rch_validate(void*, const char* settings_json, char** out_json, char** out_err) {
    if (!connect<P>(settings_json)) { *out_err = dup(last_error()); return -1; }
    *out_json = dup("{\"ok\":true}");
    return 0;
}

template <class P>
int rch_list(void*, const char* settings_json, const char* folder_id, char** out_json, char** out_err) {
    auto l = connect<P>(settings_json);
    nlohmann::json items = nlohmann::json::array();
    if (!l || !list(*l, folder_id, [&](const Entry& e, const std::string& p, const std::string& loc) {
            items.push_back({{"name", e.name}, {"path", p}, {"folder", e.folder}, {"size", e.size}, {"url", loc}, {"id", p}});
        })) { *out_err = dup(last_error()); return -1; }
    *out_json = dup(items.dump());
    return 0;
}

template <class P>
int rch_stream_url(void*, const char*, const char*, char**, char** out_err) {
    *out_err = dup(std::string(P::kind) + " items play as a protocol stream, not by URL");
    return -1;
}

inline void rch_free(void*, char* p) { std::free(p); }

template <class P>
sprch_handler handler() {
    return sprch_handler{P::kind, nullptr, rch_validate<P>, rch_list<P>, rch_stream_url<P>, rch_free};
}

// ---- the protocol stream: one connection per process, files by int handle ----
template <class P>
struct Files {
    std::mutex lock;
    std::shared_ptr<Link<P>> conn;   // files keep their own connection alive after a reconnect
    std::map<int, std::pair<std::shared_ptr<Link<P>>, void*>> open;
    int next = 1;
    static Files& get() { static Files f; return f; }
};

template <class P>
int connect_json(const char* settings_json) {
    auto l = connect<P>(settings_json);
    auto& f = Files<P>::get();
    std::lock_guard<std::mutex> g(f.lock);
    f.conn = l;
    return l ? 0 : -1;
}

template <class P>
void disconnect() {
    auto& f = Files<P>::get();
    std::lock_guard<std::mutex> g(f.lock);
    f.conn.reset();
}

template <class P>
int open_file(const std::string& path) {
    auto& f = Files<P>::get();
    std::shared_ptr<Link<P>> l;
    { std::lock_guard<std::mutex> g(f.lock); l = f.conn; }
    if (!l) return fail(std::string(P::kind) + ": not connected");
    std::string why;
    void* file;
    { std::lock_guard<std::mutex> g(l->lock); file = P::open(l->conn, path, why); }
    if (!file) return fail(std::string(P::kind) + ": cannot open " + path + ": " + why);
    std::lock_guard<std::mutex> g(f.lock);
    f.open[f.next] = {l, file};
    return f.next++;
}

// Runs call(conn, file) for a handle under its connection's lock; missing handles give fallback.
template <class P, class R, class Call>
R with_file(int h, R fallback, Call call) {
    auto& f = Files<P>::get();
    std::pair<std::shared_ptr<Link<P>>, void*> e;
    {
        std::lock_guard<std::mutex> g(f.lock);
        auto it = f.open.find(h);
        if (it == f.open.end()) { fail(std::string(P::kind) + ": no open file " + std::to_string(h)); return fallback; }
        e = it->second;
    }
    std::lock_guard<std::mutex> g(e.first->lock);
    return call(e.first->conn, e.second);
}

template <class P>
int64_t file_size(int h) { return with_file<P, int64_t>(h, -1, P::size); }

template <class P>
int read_at(int h, int64_t off, void* buf, int len) {
    return with_file<P, int>(h, -1, [&](typename P::Conn* c, void* file) { return P::read_at(c, file, off, buf, len); });
}

template <class P>
void close_file(int h) {
    auto& f = Files<P>::get();
    std::pair<std::shared_ptr<Link<P>>, void*> e;
    {
        std::lock_guard<std::mutex> g(f.lock);
        auto it = f.open.find(h);
        if (it == f.open.end()) return;
        e = it->second;
        f.open.erase(it);
    }
    std::lock_guard<std::mutex> g(e.first->lock);
    P::close(e.first->conn, e.second);
}

}  // namespace sp
