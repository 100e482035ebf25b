// Stand-in for the maker's NFSv3 file client (ixrevik-scorpioplayer-nfs-v3-file-client): NFS
// exports through libnfs, as the settings' UserID / GroupID.
#include <fcntl.h>

#include <nfsc/libnfs.h>
#include <nfsc/libnfs-raw-nfs.h>

#include "sp_file_client.h"

namespace {

struct Nfs {
    static constexpr const char* kind = "NFS";
    // root = nfs://host/export; paths inside the export start at its root.
    struct Conn {
        nfs_context* nfs;
        std::string root;
    };

    static Conn* connect(const nlohmann::json& s, std::string& err) {
        std::string host = sp::str(s, "HostName"), exp = "/" + sp::trim_slashes(sp::percent_decode(sp::str(s, "Path")).c_str());
        if (host.empty()) { err = "no HostName in the settings"; return nullptr; }
        auto* c = new Conn{nfs_init_context(), "nfs://" + host + (exp == "/" ? "" : exp)};
        if (!c->nfs) { err = "cannot start libnfs"; delete c; return nullptr; }
        nfs_set_uid(c->nfs, sp::num(s, "UserID", 0));
        nfs_set_gid(c->nfs, sp::num(s, "GroupID", 0));
        nfs_set_timeout(c->nfs, 5000);
        if (nfs_mount(c->nfs, host.c_str(), exp.c_str()) == 0) return c;
        err = "cannot mount " + host + ":" + exp + ": " + nfs_get_error(c->nfs);
        disconnect(c);
        return nullptr;
    }

    static bool list(Conn* c, const std::string& rel, std::vector<sp::Entry>& out, std::string& err) {
        nfsdir* d = nullptr;
        if (nfs_opendir(c->nfs, ("/" + rel).c_str(), &d) != 0) { err = "cannot list /" + rel + ": " + nfs_get_error(c->nfs); return false; }
        while (nfsdirent* e = nfs_readdir(c->nfs, d)) {
            std::string name = e->name;
            bool folder = e->type == NF3DIR;
            if (name != "." && name != "..") out.push_back({name, folder, folder ? -1 : (int64_t)e->size});
        }
        nfs_closedir(c->nfs, d);
        return true;
    }

    static std::string locator(Conn* c, const std::string& rel) { return rel.empty() ? c->root : c->root + "/" + rel; }

    // path = the file's path inside the export.
    static void* open(Conn* c, const std::string& p, std::string& err) {
        nfsfh* f = nullptr;
        if (nfs_open(c->nfs, ("/" + sp::trim_slashes(p.c_str())).c_str(), O_RDONLY, &f) != 0) err = nfs_get_error(c->nfs);
        return f;
    }

    static int64_t size(Conn* c, void* f) {
        nfs_stat_64 st;
        if (nfs_fstat64(c->nfs, static_cast<nfsfh*>(f), &st) != 0) return sp::fail(std::string("stat failed: ") + nfs_get_error(c->nfs));
        return (int64_t)st.nfs_size;
    }

    static int read_at(Conn* c, void* f, int64_t off, void* buf, int len) {
        int got = 0;
        while (got < len) {
            int n = nfs_pread(c->nfs, static_cast<nfsfh*>(f), (uint64_t)off + got, (uint64_t)(len - got), static_cast<char*>(buf) + got);
            if (n < 0) return sp::fail(std::string("read failed: ") + nfs_get_error(c->nfs));
            if (n == 0) break;
            got += n;
        }
        return got;
    }

    static void close(Conn* c, void* f) { nfs_close(c->nfs, static_cast<nfsfh*>(f)); }

    static void disconnect(Conn* c) {
        nfs_destroy_context(c->nfs);
        delete c;
    }
};

spffa_backend g_backend = sp::backend<Nfs>("nfs");
sprch_handler g_handler = sp::handler<Nfs>();

// The stream's settings: connect_json keeps them, mount connects to the export it names.
std::mutex g_lock;
nlohmann::json g_settings;

}  // namespace

SP_EXPORT const char* spnfsc_version() { return "1.0.0"; }
SP_EXPORT void* spnfsc_spffa_backend() { return &g_backend; }
SP_EXPORT void* sprch_get() { return &g_handler; }
SP_EXPORT const char* spnfsc_last_error() { return sp::ret(sp::last_error()); }

SP_EXPORT int spnfsc_connect_json(const char* settings_json) {
    auto j = nlohmann::json::parse(settings_json ? settings_json : "", nullptr, false);
    if (j.is_discarded() || !j.is_object()) return sp::fail("NFS: settings are not a JSON object");
    std::lock_guard<std::mutex> g(g_lock);
    g_settings = j;
    return 0;
}

SP_EXPORT int spnfsc_mount(const char* export_path) {
    nlohmann::json j;
    {
        std::lock_guard<std::mutex> g(g_lock);
        if (g_settings.is_null()) return sp::fail("NFS: not connected");
        j = g_settings;
    }
    j["Path"] = export_path ? export_path : "/";
    return sp::connect_json<Nfs>(j.dump().c_str());
}

SP_EXPORT void spnfsc_disconnect() { sp::disconnect<Nfs>(); }
SP_EXPORT int spnfsc_open(const char* relpath) { return sp::open_file<Nfs>(relpath ? relpath : ""); }
SP_EXPORT int64_t spnfsc_size(int h) { return sp::file_size<Nfs>(h); }
SP_EXPORT int spnfsc_read_at(int h, int64_t off, void* buf, int count) { return sp::read_at<Nfs>(h, off, buf, count); }
SP_EXPORT void spnfsc_close(int h) { sp::close_file<Nfs>(h); }
