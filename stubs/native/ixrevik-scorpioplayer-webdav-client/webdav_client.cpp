// Stand-in for the maker's WebDAV client (ixrevik-scorpioplayer-webdav-client): validates and lists
// a WebDAV source with PROPFIND over the bound io (ixrevik-http-transport) and resolves stream URLs.
#include <algorithm>
#include <cctype>
#include <cstdlib>
#include <cstring>
#include <string>
#include <vector>

#include <nlohmann/json.hpp>

#include "sp_export.h"
#include "sp_str.h"
#include "sp_tables.h"

using nlohmann::json;

namespace {

ixr_io* g_io = nullptr;
ixr_http* g_http = nullptr;
thread_local std::string t_error;

// The source as its settings give it: scheme://host[:port], the base folder (decoded, with a
// slash at both ends) and the Basic credentials header.
struct Dav {
    std::string origin, base, auth;
};

std::string encode(const std::string& s) {
    static const char* hex = "0123456789ABCDEF";
    std::string out;
    for (unsigned char c : s) {
        if (std::isalnum(c) || std::strchr("-._~/", c)) out += (char)c;
        else { out += '%'; out += hex[c >> 4]; out += hex[c & 15]; }
    }
    return out;
}

std::string base64(const std::string& s) {
    static const char* abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    std::string out;
    for (size_t i = 0; i < s.size(); i += 3) {
        uint32_t v = (unsigned char)s[i] << 16;
        if (i + 1 < s.size()) v |= (unsigned char)s[i + 1] << 8;
        if (i + 2 < s.size()) v |= (unsigned char)s[i + 2];
        out += abc[v >> 18 & 63];
        out += abc[v >> 12 & 63];
        out += i + 1 < s.size() ? abc[v >> 6 & 63] : '=';
        out += i + 2 < s.size() ? abc[v & 63] : '=';
    }
    return out;
}

std::string trim_slashes(std::string s) {
    size_t a = s.find_first_not_of('/');
    if (a == std::string::npos) return "";
    return s.substr(a, s.find_last_not_of('/') - a + 1);
}

bool parse_settings(const char* settings_json, Dav& d) {
    t_error.clear();
    json j = json::parse(settings_json ? settings_json : "", nullptr, false);
    std::string url = j.is_object() ? j.value("ServerUrl", std::string()) : "";
    size_t scheme = url.find("://");
    if (scheme == std::string::npos) { t_error = "WebDAV source has no http(s) ServerUrl"; return false; }
    size_t slash = url.find('/', scheme + 3);
    d.origin = url.substr(0, slash);
    std::string path = trim_slashes(sp::percent_decode(j.value("Path", slash == std::string::npos ? std::string() : url.substr(slash))));
    d.base = path.empty() ? "/" : "/" + path + "/";
    std::string user = j.value("UserName", std::string()), pass = j.value("Password", std::string());
    d.auth = user.empty() ? "" : "Basic " + base64(user + ":" + pass);
    return true;
}

// The URL of a path relative to the source.
std::string url_of(const Dav& d, const std::string& rel, bool folder) {
    std::string p = trim_slashes(rel);
    return d.origin + encode(d.base + p + (folder && !p.empty() ? "/" : ""));
}

// PROPFIND with the given depth; the multistatus body on success, else the reason in t_error.
bool propfind(const Dav& d, const std::string& url, const char* depth, std::string& body) {
    if (!g_io) { t_error = "WebDAV client has no HTTP transport (spwd_bind_http was not called)"; return false; }
    static const char* ask =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><d:propfind xmlns:d=\"DAV:\"><d:prop>"
        "<d:resourcetype/><d:getcontentlength/><d:getlastmodified/></d:prop></d:propfind>";
    std::string headers = std::string("Depth: ") + depth + "\r\nContent-Type: application/xml; charset=utf-8\r\n";
    if (!d.auth.empty()) headers += "Authorization: " + d.auth + "\r\n";
    ixr_http_req rq{"PROPFIND", url.c_str(), headers.c_str(), ask, std::strlen(ask), 10000, 1};
    ixr_http_resp rs;
    int rc = g_io->request(g_io, &rq, &rs);
    bool ok = rc == 0 && rs.status == 207;
    if (ok) body.assign(reinterpret_cast<char*>(rs.body), rs.body_len);
    else if (rc != 0) t_error = "WebDAV server unreachable at " + url + ": " + (rs.error ? rs.error : "no response");
    else if (rs.status == 401 || rs.status == 403) t_error = "WebDAV server refused the credentials (HTTP " + std::to_string(rs.status) + ") at " + url;
    else t_error = "WebDAV PROPFIND " + url + " failed: HTTP " + std::to_string(rs.status);
    g_io->free_resp(g_io, &rs);
    return ok;
}

// The contents of each element with this local name, whatever its namespace prefix ("" when it
// is empty or self-closing). Elements of one name are not nested in a multistatus.
std::vector<std::string> elements(const std::string& xml, const std::string& name) {
    std::vector<std::string> out;
    for (size_t pos = 0; (pos = xml.find('<', pos)) != std::string::npos;) {
        size_t end = xml.find('>', pos);
        if (end == std::string::npos) break;
        std::string tag = xml.substr(pos + 1, end - pos - 1);
        pos = end + 1;
        if (tag.empty() || std::strchr("/?!", tag[0])) continue;
        std::string qname = tag.substr(0, tag.find_first_of(" \t\r\n/"));
        size_t colon = qname.find(':');
        if ((colon == std::string::npos ? qname : qname.substr(colon + 1)) != name) continue;
        if (tag.back() == '/') { out.emplace_back(); continue; }
        size_t close = xml.find("</" + qname, pos);
        if (close == std::string::npos) break;
        out.push_back(xml.substr(pos, close - pos));
        pos = close;
    }
    return out;
}

std::string unescape_xml(std::string s) {
    static const char* ent[][2] = {{"&lt;", "<"}, {"&gt;", ">"}, {"&quot;", "\""}, {"&apos;", "'"}, {"&amp;", "&"}};
    for (auto& e : ent)
        for (size_t p; (p = s.find(e[0])) != std::string::npos;) s.replace(p, std::strlen(e[0]), e[1]);
    return s;
}

int fail(char** out_err) {
    *out_err = sp::dup(t_error);
    return -1;
}

int dav_validate(void*, const char* settings_json, char**, char** out_err) {
    Dav d;
    std::string body;
    if (!parse_settings(settings_json, d) || !propfind(d, url_of(d, "", true), "0", body)) return fail(out_err);
    return 0;
}

// Lists a folder (a path relative to the source, "" for its base) as name, path, folder, size and
// url. Files of a source with credentials get no url, so playing them asks stream_url for the
// Authorization header.
int dav_list(void*, const char* settings_json, const char* folder_id, char** out_json, char** out_err) {
    Dav d;
    std::string body, folder = trim_slashes(folder_id ? folder_id : "");
    if (!parse_settings(settings_json, d) || !propfind(d, url_of(d, folder, true), "1", body)) return fail(out_err);
    json items = json::array();
    for (const std::string& r : elements(body, "response")) {
        auto hrefs = elements(r, "href");
        if (hrefs.empty()) continue;
        std::string path = sp::percent_decode(unescape_xml(hrefs[0]));
        size_t scheme = path.find("://");
        if (scheme != std::string::npos) path = path.substr(std::min(path.find('/', scheme + 3), path.size()));
        if (path.compare(0, d.base.size(), d.base) != 0 && path + "/" != d.base) continue;
        std::string rel = trim_slashes(path.size() > d.base.size() ? path.substr(d.base.size()) : "");
        if (rel == folder) continue;  // the folder itself
        bool is_folder = !elements(r, "collection").empty();
        auto len = elements(r, "getcontentlength");
        int64_t size = is_folder || len.empty() || len[0].empty() ? -1 : std::strtoll(len[0].c_str(), nullptr, 10);
        items.push_back({{"name", rel.substr(rel.rfind('/') + 1)}, {"path", rel}, {"folder", is_folder}, {"size", size},
                         {"url", is_folder || !d.auth.empty() ? "" : url_of(d, rel, false)}});
    }
    *out_json = sp::dup(items.dump());
    return 0;
}

int dav_stream_url(void*, const char* settings_json, const char* entry_json, char** out_json, char** out_err) {
    Dav d;
    if (!parse_settings(settings_json, d)) return fail(out_err);
    json e = json::parse(entry_json ? entry_json : "", nullptr, false);
    std::string path = e.is_object() ? e.value("path", e.value("name", std::string())) : "";
    if (path.empty()) { t_error = "WebDAV entry has no path"; return fail(out_err); }
    json r = {{"url", url_of(d, path, false)}};
    if (!d.auth.empty()) r["headers"] = {{"Authorization", d.auth}};
    *out_json = sp::dup(r.dump());
    return 0;
}

void dav_free(void*, char* p) { std::free(p); }

sprch_handler g_handler{"WebDAV", nullptr, dav_validate, dav_list, dav_stream_url, dav_free};

}  // namespace

SP_EXPORT const char* spwd_version() { return "1.0.0"; }

SP_EXPORT int spwd_bind_http(void* io, void* http) {
    g_io = static_cast<ixr_io*>(io);
    g_http = static_cast<ixr_http*>(http);
    return io ? 0 : -1;
}

SP_EXPORT void* sprch_get() { return &g_handler; }
SP_EXPORT const char* spwd_last_error() { return sp::ret(t_error); }
