// Stand-in for the maker's SFTP file client (ixrevik-scorpioplayer-sftp-file-client): SSH file
// servers through libssh, with a password login.
#include <fcntl.h>

#include <libssh/libssh.h>
#include <libssh/sftp.h>

#include "sp_file_client.h"

namespace {

struct Sftp {
    static constexpr const char* kind = "SFTP";
    // root = sftp://host[:port], base = the settings' Path (the base folder).
    struct Conn {
        ssh_session ssh;
        sftp_session sftp;
        std::string root, base;
    };

    static std::string path(Conn* c, const std::string& rel) { return rel.empty() ? c->base : c->base + (c->base == "/" ? "" : "/") + rel; }

    static Conn* connect(const nlohmann::json& s, std::string& err) {
        std::string host = sp::str(s, "HostName"), user = sp::str(s, "UserName");
        if (host.empty()) { err = "no HostName in the settings"; return nullptr; }
        int port = sp::num(s, "ServerPort", 22);
        long timeout = 5;
        bool process_config = false;
        auto* c = new Conn{ssh_new(), nullptr, "sftp://" + host + (port != 22 ? ":" + std::to_string(port) : ""),
                           "/" + sp::trim_slashes(sp::percent_decode(sp::str(s, "Path")).c_str())};
        ssh_options_set(c->ssh, SSH_OPTIONS_HOST, host.c_str());
        ssh_options_set(c->ssh, SSH_OPTIONS_PORT, &port);
        ssh_options_set(c->ssh, SSH_OPTIONS_USER, user.c_str());
        ssh_options_set(c->ssh, SSH_OPTIONS_TIMEOUT, &timeout);
        ssh_options_set(c->ssh, SSH_OPTIONS_PROCESS_CONFIG, &process_config);
        sftp_attributes a = nullptr;
        if (ssh_connect(c->ssh) != SSH_OK)
            err = "cannot connect to " + host + ":" + std::to_string(port) + ": " + ssh_get_error(c->ssh);
        else if (ssh_userauth_password(c->ssh, nullptr, sp::str(s, "Password").c_str()) != SSH_AUTH_SUCCESS)
            err = "login failed for " + user + ": " + ssh_get_error(c->ssh);
        else if (!(c->sftp = sftp_new(c->ssh)) || sftp_init(c->sftp) != SSH_OK)
            err = std::string("no SFTP on the server: ") + ssh_get_error(c->ssh);
        else if (!(a = sftp_stat(c->sftp, c->base.c_str())) || a->type != SSH_FILEXFER_TYPE_DIRECTORY)
            err = c->base + " is not a folder on the server";
        if (a) sftp_attributes_free(a);
        if (err.empty()) return c;
        disconnect(c);
        return nullptr;
    }

    static bool list(Conn* c, const std::string& rel, std::vector<sp::Entry>& out, std::string& err) {
        std::string p = path(c, rel);
        sftp_dir d = sftp_opendir(c->sftp, p.c_str());
        if (!d) { err = "cannot list " + p + ": " + ssh_get_error(c->ssh); return false; }
        while (sftp_attributes a = sftp_readdir(c->sftp, d)) {
            std::string name = a->name;
            bool folder = a->type == SSH_FILEXFER_TYPE_DIRECTORY;
            if (name != "." && name != "..") out.push_back({name, folder, folder ? -1 : (int64_t)a->size});
            sftp_attributes_free(a);
        }
        bool ok = sftp_dir_eof(d);
        if (!ok) err = "listing " + p + " broke off: " + ssh_get_error(c->ssh);
        sftp_closedir(d);
        return ok;
    }

    static std::string locator(Conn* c, const std::string& rel) { return c->root + path(c, rel); }

    // path = the file's path on the server.
    static void* open(Conn* c, const std::string& p, std::string& err) {
        sftp_file f = sftp_open(c->sftp, p.c_str(), O_RDONLY, 0);
        if (!f) err = ssh_get_error(c->ssh);
        return f;
    }

    static int64_t size(Conn* c, void* f) {
        sftp_attributes a = sftp_fstat(static_cast<sftp_file>(f));
        if (!a) return sp::fail(std::string("stat failed: ") + ssh_get_error(c->ssh));
        int64_t n = (int64_t)a->size;
        sftp_attributes_free(a);
        return n;
    }

    static int read_at(Conn* c, void* f, int64_t off, void* buf, int len) {
        auto file = static_cast<sftp_file>(f);
        if (sftp_seek64(file, (uint64_t)off) != 0) return sp::fail(std::string("seek failed: ") + ssh_get_error(c->ssh));
        int got = 0;
        while (got < len) {
            ssize_t n = sftp_read(file, static_cast<char*>(buf) + got, len - got);
            if (n < 0) return sp::fail(std::string("read failed: ") + ssh_get_error(c->ssh));
            if (n == 0) break;
            got += (int)n;
        }
        return got;
    }

    static void close(Conn*, void* f) { sftp_close(static_cast<sftp_file>(f)); }

    static void disconnect(Conn* c) {
        if (c->sftp) sftp_free(c->sftp);
        ssh_disconnect(c->ssh);
        ssh_free(c->ssh);
        delete c;
    }
};

spffa_backend g_backend = sp::backend<Sftp>("sftp");
sprch_handler g_handler = sp::handler<Sftp>();

}  // namespace

SP_EXPORT const char* spsftpc_version() { return "1.0.0"; }
SP_EXPORT void* spsftpc_spffa_backend() { return &g_backend; }
SP_EXPORT void* spsftpc_sprch_handler() { return &g_handler; }
SP_EXPORT const char* spsftpc_last_error() { return sp::ret(sp::last_error()); }
SP_EXPORT int spsftpc_connect_json(const char* settings_json) { return sp::connect_json<Sftp>(settings_json); }
SP_EXPORT void spsftpc_disconnect() { sp::disconnect<Sftp>(); }
SP_EXPORT int spsftpc_open(const char* path) { return sp::open_file<Sftp>(path ? path : ""); }
SP_EXPORT int64_t spsftpc_size(int h) { return sp::file_size<Sftp>(h); }
SP_EXPORT int spsftpc_read_at(int h, int64_t off, void* buf, int len) { return sp::read_at<Sftp>(h, off, buf, len); }
SP_EXPORT void spsftpc_close(int h) { sp::close_file<Sftp>(h); }
