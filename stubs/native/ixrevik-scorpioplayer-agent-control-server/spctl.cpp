// Stand-in for the maker's agent control server engine (ixrevik-scorpioplayer-agent-control-server):
// an HTTP/1.1 server with REST under /api/v1 and MCP at /mcp, pairing codes and bearer tokens, that
// answers every verb through the host's backend table (SpctlBackend in the C#).
#include <algorithm>
#include <atomic>
#include <cctype>
#include <chrono>
#include <cstdint>
#include <cstring>
#include <map>
#include <mutex>
#include <random>
#include <set>
#include <string>
#include <thread>
#include <vector>
#include <nlohmann/json.hpp>
#include "sp_export.h"
#include "sp_str.h"

#if defined(_WIN32)
#define NOMINMAX   // windows.h would turn std::min into its min macro
#include <winsock2.h>
#include <ws2tcpip.h>
typedef SOCKET sock_t;
#define SHUT_RDWR SD_BOTH
static void sock_close(sock_t s) { closesocket(s); }
static void sock_timeout(sock_t s, int ms) { DWORD t = ms; setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, (const char*)&t, sizeof t); }
static std::string sock_err() { return "winsock error " + std::to_string(WSAGetLastError()); }
static void net_init() { static WSADATA w; static int r = WSAStartup(MAKEWORD(2, 2), &w); (void)r; }
#else
#include <arpa/inet.h>
#include <cerrno>
#include <netdb.h>
#include <netinet/in.h>
#include <sys/select.h>
#include <sys/socket.h>
#include <unistd.h>
typedef int sock_t;
#define INVALID_SOCKET (-1)
static void sock_close(sock_t s) { close(s); }
static void sock_timeout(sock_t s, int ms) { timeval t{ms / 1000, ms % 1000 * 1000}; setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, &t, sizeof t); }
static std::string sock_err() { return std::strerror(errno); }
static void net_init() {}
#endif
#ifndef MSG_NOSIGNAL
#define MSG_NOSIGNAL 0
#endif

using json = nlohmann::json;

extern "C" {
// The C#'s SpctlConfig (56 bytes on x64); spctl_config_init writes the size, the abi and the defaults.
typedef struct spctl_config {
    uint32_t struct_size, abi_version;
    const char* bind_host;     // default "127.0.0.1"
    int32_t port;              // default 19380; 0 = any free port
    int32_t enable_mcp, read_only;
    int32_t require_auth;      // -1 auto (on unless bound to loopback), 0 off, 1 on
    int32_t allow_unauth_lan, reserved0;
    const char* server_name;
    const char* product_version;
} spctl_config;

// The C#'s SpctlBackend (272 bytes on x64, abi 1). Every non-NULL out buffer goes back through free_buf.
typedef int (*spctl_get_json_fn)(void*, char**, size_t*);
typedef int (*spctl_set_int_fn)(void*, int, char**, size_t*);
typedef int (*spctl_str_fn)(void*, const char*, char**, size_t*);
typedef int (*spctl_two_str_fn)(void*, const char*, const char*, char**, size_t*);
typedef int (*spctl_png_fn)(void*, uint8_t**, size_t*);
typedef struct spctl_backend {
    uint32_t struct_size, abi_version;
    void* ctx;
    void (*free_buf)(void* ctx, void* p);
    spctl_get_json_fn get_state_json;
    spctl_two_str_fn open_media;
    spctl_set_int_fn set_playing;
    int (*seek)(void*, double seconds, int accurate, char**, size_t*);
    int (*set_rate)(void*, double rate, char**, size_t*);
    int (*set_volume)(void*, int volume, int muted, char**, size_t*);
    spctl_get_json_fn get_tracks_json;
    int (*select_track)(void*, const char* kind, int index, char**, size_t*);
    spctl_get_json_fn get_chapters_json;
    spctl_set_int_fn jump_chapter;
    spctl_str_fn sub_search, sub_load;
    spctl_set_int_fn sub_set_delay;
    spctl_get_json_fn get_home_json, get_sources_json;
    spctl_two_str_fn browse;
    int (*tpl_render)(void*, const char* name, int page, char**, size_t*);
    spctl_two_str_fn tpl_click, menu_invoke;
    spctl_png_fn capture_frame_png, capture_ui_png;
    spctl_set_int_fn get_logs_json;
    spctl_two_str_fn custom_action;
    void* reserved[8];
} spctl_backend;
}
static_assert(sizeof(void*) != 8 || sizeof(spctl_config) == 56, "spctl config is 56 bytes on x64");
static_assert(sizeof(void*) != 8 || sizeof(spctl_backend) == 272, "spctl backend table is 272 bytes on x64");

namespace {
enum { OK = 0, ERR_INVALID = -1, ERR_BIND = -3, ERR_STATE = -4, ERR_NOT_IMPL = -8 };
const char* const kVersion = "1.0.0";
using Clock = std::chrono::steady_clock;

// One verb per backend slot, in table order: its MCP tool, its REST route under /api/v1, whether it
// changes playback (refused when read-only; custom_action by its action name), its arguments
// (name:json-type) and what it does.
struct Verb { const char *tool, *method, *path; bool mut; const char *args, *desc; };
const Verb kVerbs[] = {
    {"get_state", "GET", "/state", false, "", "Player state: media, position, duration, rate, volume, tracks, panels"},
    {"open_media", "POST", "/open", true, "url:string,options:object", "Open a file, folder or URL (options: start_sec, audio_stream)"},
    {"set_playing", "POST", "/play", true, "mode:integer", "1 play (default), 0 pause, other values toggle"},
    {"seek", "POST", "/seek", true, "seconds:number,accurate:boolean", "Seek to a position in seconds"},
    {"set_rate", "POST", "/rate", true, "rate:number", "Playback rate, 0.25 to 4"},
    {"set_volume", "POST", "/volume", true, "volume:integer,muted:integer", "Volume 0-100 and mute 0/1; -1 leaves either unchanged"},
    {"get_tracks", "GET", "/tracks", false, "", "Audio and subtitle tracks"},
    {"select_track", "POST", "/tracks/select", true, "kind:string,index:integer", "Select an audio or subtitle track (kind audio|subtitle; index < 0 turns subtitles off)"},
    {"get_chapters", "GET", "/chapters", false, "", "Chapters of the open media"},
    {"jump_chapter", "POST", "/chapters/jump", true, "index:integer", "Jump to a chapter"},
    {"sub_search", "POST", "/subtitles/search", false, "query:string,lang:string", "Search online subtitles for the open media"},
    {"sub_load", "POST", "/subtitles/load", true, "path:string", "Load a subtitle file or URL"},
    {"sub_set_delay", "POST", "/subtitles/delay", true, "delay_ms:integer", "Subtitle delay in ms, -10000 to 10000"},
    {"get_home", "GET", "/home", false, "", "Home screen rows and items"},
    {"get_sources", "GET", "/sources", false, "", "Configured media sources"},
    {"browse", "GET", "/browse", false, "source:string,path:string", "List a folder of a source (\"local\" or a source name)"},
    {"tpl_render", "POST", "/template/render", false, "name:string,page:integer", "Show a template page and list its rows"},
    {"tpl_click", "POST", "/template/click", true, "path:string,value:", "Click a template row, or set its value"},
    {"menu_invoke", "POST", "/menu/invoke", true, "handler:string,parameter:string", "Invoke a player-menu row by handler code or row path"},
    {"capture_frame_png", "GET", "/capture/frame.png", false, "", "PNG of the current video frame"},
    {"capture_ui_png", "GET", "/capture/ui.png", false, "", "PNG of the player window"},
    {"get_logs", "GET", "/logs", false, "limit:integer", "Recent log entries"},
    {"custom_action", "POST", "/actions/", false, "name:string,args:object", "Run a named action (list_actions lists them)"},
};
const int kVerbCount = sizeof kVerbs / sizeof kVerbs[0];

struct Server {
    std::mutex m;
    spctl_config cfg{};
    std::string host, name, version, err;
    bool configured = false, has_backend = false;
    spctl_backend be{};
    sock_t ls = INVALID_SOCKET;
    int port = 0;
    std::atomic<bool> running{false};
    std::thread acceptor;
    std::map<int, std::thread> workers;   // one per connection, joined when done or at stop
    std::map<int, sock_t> clients;        // connections still reading their request
    std::vector<int> finished;
    int next = 0;
    std::string code;                     // the pending pairing code, single use
    Clock::time_point code_until, started;
    int code_misses = 0;
    std::set<std::string> tokens;
    long requests = 0, errors = 0;
};

struct Req { std::string method, path, query, body; std::map<std::string, std::string> h; bool local = false; };
struct Resp { int status = 200; std::string body, type = "application/json"; };

int fail(Server* s, int rc, const std::string& e) { std::lock_guard<std::mutex> g(s->m); s->err = e; return rc; }
std::string dumps(const json& j) { return j.dump(-1, ' ', false, json::error_handler_t::replace); }
Resp error(int status, const std::string& msg) { return {status, dumps({{"ok", false}, {"error", msg}})}; }

std::string rnd(int n, const char* alphabet) {
    std::random_device rd;
    std::uniform_int_distribution<size_t> d(0, std::strlen(alphabet) - 1);
    std::string s;
    while (n-- > 0) s += alphabet[d(rd)];
    return s;
}

// Arguments: a string (other JSON values as JSON text) and a number (numeric strings too).
std::string str(const json& a, const char* k, const char* def = "") {
    auto it = a.find(k);
    if (it == a.end() || it->is_null()) return def;
    return it->is_string() ? it->get<std::string>() : dumps(*it);
}
double num(const json& a, const char* k, double def) {
    auto it = a.find(k);
    if (it == a.end()) return def;
    if (it->is_number()) return it->get<double>();
    if (it->is_boolean()) return it->get<bool>() ? 1 : 0;
    if (it->is_string()) { char* e; auto s = it->get<std::string>(); double v = std::strtod(s.c_str(), &e); return e != s.c_str() ? v : def; }
    return def;
}

bool mutating(int v, const json& a) {
    if (v != kVerbCount - 1) return kVerbs[v].mut;
    static const std::set<std::string> reads{"list_actions", "status", "agent_status", "engines"};
    return !reads.count(str(a, "name"));
}

// Runs verb v through the backend. out gets the body (JSON or raw text), or the PNG bytes (png set).
int call(const spctl_backend& b, int v, const json& a, std::string& out, bool& png) {
    void* c = b.ctx;
    char* p = nullptr;
    uint8_t* q = nullptr;
    size_t n = 0;
    int rc = ERR_NOT_IMPL;
    std::string s1, s2;
#define CALL(f, ...) if (b.f) rc = b.f(c, __VA_ARGS__)
    switch (v) {
    case 0: CALL(get_state_json, &p, &n); break;
    case 1: s1 = str(a, "url"); s2 = str(a, "options", "{}"); CALL(open_media, s1.c_str(), s2.c_str(), &p, &n); break;
    case 2: CALL(set_playing, (int)num(a, "mode", 1), &p, &n); break;
    case 3: CALL(seek, num(a, "seconds", 0), (int)num(a, "accurate", 0), &p, &n); break;
    case 4: CALL(set_rate, num(a, "rate", 1), &p, &n); break;
    case 5: CALL(set_volume, (int)num(a, "volume", -1), (int)num(a, "muted", -1), &p, &n); break;
    case 6: CALL(get_tracks_json, &p, &n); break;
    case 7: s1 = str(a, "kind"); CALL(select_track, s1.c_str(), (int)num(a, "index", -1), &p, &n); break;
    case 8: CALL(get_chapters_json, &p, &n); break;
    case 9: CALL(jump_chapter, (int)num(a, "index", -1), &p, &n); break;
    case 10: s1 = dumps(a); CALL(sub_search, s1.c_str(), &p, &n); break;
    case 11: s1 = str(a, "path"); CALL(sub_load, s1.c_str(), &p, &n); break;
    case 12: CALL(sub_set_delay, (int)num(a, "delay_ms", 0), &p, &n); break;
    case 13: CALL(get_home_json, &p, &n); break;
    case 14: CALL(get_sources_json, &p, &n); break;
    case 15: s1 = str(a, "source", "local"); s2 = str(a, "path"); CALL(browse, s1.c_str(), s2.c_str(), &p, &n); break;
    case 16: s1 = str(a, "name"); CALL(tpl_render, s1.c_str(), (int)num(a, "page", 0), &p, &n); break;
    case 17: s1 = str(a, "path"); s2 = a.contains("value") ? dumps(a["value"]) : "null"; CALL(tpl_click, s1.c_str(), s2.c_str(), &p, &n); break;
    case 18: s1 = str(a, "handler"); s2 = dumps(a); CALL(menu_invoke, s1.c_str(), s2.c_str(), &p, &n); break;
    case 19: CALL(capture_frame_png, &q, &n); break;
    case 20: CALL(capture_ui_png, &q, &n); break;
    case 21: CALL(get_logs_json, (int)num(a, "limit", 0), &p, &n); break;
    case 22: s1 = str(a, "name"); s2 = str(a, "args", "{}"); CALL(custom_action, s1.c_str(), s2.c_str(), &p, &n); break;
    }
#undef CALL
    png = q != nullptr;
    if (q || p) {
        out.assign(q ? (const char*)q : p, n);
        b.free_buf(c, q ? (void*)q : (void*)p);
    }
    return rc;
}

// The reply body as JSON: a JSON object or array as is, raw text wrapped.
std::string shape(int rc, const std::string& body, int v) {
    if (body.empty())
        return rc == 0 ? "{\"ok\":true}" : dumps({{"ok", false}, {"error", std::string(kVerbs[v].tool) +
                                           (rc == ERR_NOT_IMPL ? " is not implemented" : " failed (rc " + std::to_string(rc) + ")")}});
    json j = json::parse(body, nullptr, false);
    if (!j.is_discarded() && j.is_structured()) return body;
    return dumps({{"ok", rc == 0}, {rc == 0 ? "message" : "error", body}});
}

int http_status(int rc, const std::string& body) {
    switch (rc) {
    case OK: return 200;
    case -12: return 400;
    case -11: return 404;
    case ERR_NOT_IMPL: return 501;
    default: return body.rfind("timed out", 0) == 0 ? 504 : 500;
    }
}

std::string b64(const std::string& in) {
    static const char* t = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    std::string o;
    for (size_t i = 0; i < in.size(); i += 3) {
        uint32_t v = (uint8_t)in[i] << 16;
        if (i + 1 < in.size()) v |= (uint8_t)in[i + 1] << 8;
        if (i + 2 < in.size()) v |= (uint8_t)in[i + 2];
        o += t[v >> 18 & 63];
        o += t[v >> 12 & 63];
        o += i + 1 < in.size() ? t[v >> 6 & 63] : '=';
        o += i + 2 < in.size() ? t[v & 63] : '=';
    }
    return o;
}

bool loopback_host(const std::string& h) { return h == "127.0.0.1" || h == "localhost" || h == "::1"; }

json status(Server* s) {
    std::lock_guard<std::mutex> g(s->m);
    auto now = Clock::now();
    bool pairing = !s->code.empty() && now < s->code_until;
    auto secs = [](Clock::duration d) { return (long)std::chrono::duration_cast<std::chrono::seconds>(d).count(); };
    return {{"running", s->running.load()}, {"bind_host", s->host}, {"port", s->port}, {"mcp", s->cfg.enable_mcp != 0},
            {"read_only", s->cfg.read_only != 0}, {"require_auth", s->cfg.require_auth}, {"tokens", s->tokens.size()},
            {"pairing_active", pairing}, {"pairing_expires_in_s", pairing ? secs(s->code_until - now) : 0},
            {"requests", s->requests}, {"errors", s->errors}, {"version", kVersion}, {"server_name", s->name},
            {"product_version", s->version}, {"uptime_s", s->running ? secs(now - s->started) : 0}};
}

// POST /api/v1/pair {"code"}: exchanges the pending code once for a bearer token. Five wrong codes
// drop the pending one.
Resp pair(Server* s, const std::string& body) {
    json q = json::parse(body, nullptr, false);
    std::string code = q.is_object() ? str(q, "code") : "";
    std::lock_guard<std::mutex> g(s->m);
    if (s->code.empty() || Clock::now() >= s->code_until) {
        s->code.clear();
        return error(403, "no pairing code is active: press Pair in the player's Agent panel");
    }
    if (code != s->code) {
        if (++s->code_misses >= 5) s->code.clear();
        return error(401, "wrong pairing code");
    }
    s->code.clear();
    std::string token = rnd(32, "0123456789abcdef");
    s->tokens.insert(token);
    return {200, dumps({{"ok", true}, {"token", token}, {"read_only", s->cfg.read_only != 0}})};
}

Resp run(Server* s, int v, const json& a) {
    if (s->cfg.read_only && mutating(v, a))
        return error(403, std::string("read-only server: ") + kVerbs[v].tool + " is refused");
    std::string out;
    bool png = false;
    int rc = call(s->be, v, a, out, png);
    if (png && rc == 0) return {200, out, "image/png"};
    return {http_status(rc, out), shape(rc, png ? "" : out, v)};
}

Resp mcp(Server* s, const std::string& body) {
    json q = json::parse(body, nullptr, false);
    if (q.is_discarded() || !q.is_object())
        return {200, dumps({{"jsonrpc", "2.0"}, {"id", nullptr}, {"error", {{"code", -32700}, {"message", "parse error"}}}})};
    if (!q.contains("id")) return {202, ""};   // notifications (notifications/initialized, ...)
    std::string m = q.value("method", "");
    json params = q.value("params", json::object()), result, err;
    if (m == "initialize") {
        result = {{"protocolVersion", params.value("protocolVersion", "2025-06-18")}, {"capabilities", {{"tools", json::object()}}},
                  {"serverInfo", {{"name", s->name}, {"version", s->version}}}};
    } else if (m == "ping") {
        result = json::object();
    } else if (m == "tools/list") {
        json tools = json::array();
        for (int v = 0; v < kVerbCount; ++v) {
            if (s->cfg.read_only && kVerbs[v].mut) continue;
            json props = json::object();
            std::string spec = kVerbs[v].args;
            for (size_t i = 0; i < spec.size();) {
                size_t c = spec.find(':', i), e = std::min(spec.find(',', i), spec.size());
                std::string type = spec.substr(c + 1, e - c - 1);
                props[spec.substr(i, c - i)] = type.empty() ? json::object() : json{{"type", type}};
                i = e + 1;
            }
            tools.push_back({{"name", kVerbs[v].tool}, {"description", kVerbs[v].desc},
                             {"inputSchema", {{"type", "object"}, {"properties", props}}}});
        }
        result = {{"tools", tools}};
    } else if (m == "tools/call") {
        std::string name = params.value("name", "");
        json a = params.value("arguments", json::object());
        if (!a.is_object()) a = json::object();
        int v = 0;
        while (v < kVerbCount && name != kVerbs[v].tool) ++v;
        if (v == kVerbCount) {
            err = {{"code", -32602}, {"message", "unknown tool " + name}};
        } else if (s->cfg.read_only && mutating(v, a)) {
            result = {{"content", {{{"type", "text"}, {"text", "read-only server: " + name + " is refused"}}}}, {"isError", true}};
        } else {
            std::string out;
            bool png = false;
            int rc = call(s->be, v, a, out, png);
            json content = png && rc == 0 ? json{{"type", "image"}, {"data", b64(out)}, {"mimeType", "image/png"}}
                                          : json{{"type", "text"}, {"text", shape(rc, png ? "" : out, v)}};
            result = {{"content", {content}}, {"isError", rc != 0}};
        }
    } else {
        err = {{"code", -32601}, {"message", "method not found: " + m}};
    }
    json r = {{"jsonrpc", "2.0"}, {"id", q["id"]}};
    if (err.is_null()) r["result"] = result; else r["error"] = err;
    return {200, dumps(r)};
}

// A query part: '+' is a space, then the %XX escapes.
std::string decode(std::string s) {
    std::replace(s.begin(), s.end(), '+', ' ');
    return sp::percent_decode(s);
}

Resp handle(Server* s, const Req& r) {
    bool need = s->cfg.require_auth == 1 || (s->cfg.require_auth < 0 && !loopback_host(s->host)) || (!s->cfg.allow_unauth_lan && !r.local);
    if (need) {
        auto a = r.h.find("authorization"), x = r.h.find("x-agent-token");
        std::string tok = a != r.h.end() && a->second.rfind("Bearer ", 0) == 0 ? a->second.substr(7) : x != r.h.end() ? x->second : "";
        std::lock_guard<std::mutex> g(s->m);
        need = !s->tokens.count(tok);
    }
    const char* unauth = "authorization required: pair first (POST /api/v1/pair {\"code\"}), then send Authorization: Bearer <token>";
    if (r.path == "/mcp") {
        if (!s->cfg.enable_mcp) return error(404, "MCP is off on this server");
        if (r.method != "POST") return error(405, "POST JSON-RPC requests to /mcp");
        return need ? error(401, unauth) : mcp(s, r.body);
    }
    if (r.path.compare(0, 7, "/api/v1") != 0) return error(404, "no route " + r.path);
    std::string p = r.path.substr(7);
    if (p.empty() || p == "/") {
        json routes = json::array({"GET /api/v1/status", "POST /api/v1/pair"});
        for (auto& v : kVerbs) routes.push_back(std::string(v.method) + " /api/v1" + v.path + (v.path[std::strlen(v.path) - 1] == '/' ? "{name}" : ""));
        return {200, dumps({{"ok", true}, {"routes", routes}, {"mcp", s->cfg.enable_mcp ? "/mcp" : ""}})};
    }
    if (p == "/pair" && r.method == "POST") return pair(s, r.body);
    if (need) return error(401, unauth);
    if ((p == "/status" || p == "/health") && r.method == "GET") return {200, dumps(status(s))};
    json a = json::object();
    for (size_t i = 0; i < r.query.size();) {
        size_t e = std::min(r.query.find('&', i), r.query.size()), eq = r.query.find('=', i);
        if (eq < e) a[decode(r.query.substr(i, eq - i))] = decode(r.query.substr(eq + 1, e - eq - 1));
        i = e + 1;
    }
    json body = r.body.empty() ? json::object() : json::parse(r.body, nullptr, false);
    if (body.is_discarded() || !body.is_object()) return error(400, "the body must be a JSON object");
    a.update(body);
    for (int v = 0; v < kVerbCount; ++v) {
        std::string vp = kVerbs[v].path;
        if (r.method != kVerbs[v].method) continue;
        if (v == kVerbCount - 1 && p.compare(0, vp.size(), vp) == 0 && p.size() > vp.size())
            return run(s, v, {{"name", decode(p.substr(vp.size()))}, {"args", body}});
        if (p == vp) return run(s, v, a);
    }
    return error(404, "no route " + r.method + " " + r.path);
}

const char* reason(int st) {
    switch (st) {
    case 200: return "OK"; case 202: return "Accepted"; case 400: return "Bad Request"; case 401: return "Unauthorized";
    case 403: return "Forbidden"; case 404: return "Not Found"; case 405: return "Method Not Allowed";
    case 501: return "Not Implemented"; case 504: return "Gateway Timeout"; default: return "Internal Server Error";
    }
}

void send_all(sock_t c, const std::string& d) {
    for (size_t off = 0; off < d.size();) {
        int n = send(c, d.data() + off, (int)(d.size() - off), MSG_NOSIGNAL);
        if (n <= 0) return;
        off += n;
    }
}

// One request per connection (Connection: close).
void serve(Server* s, int id, sock_t c, bool local) {
    sock_timeout(c, 15000);
    std::string buf;
    char tmp[4096];
    size_t he;
    int n = 1;
    while ((he = buf.find("\r\n\r\n")) == std::string::npos && buf.size() < 65536 && (n = recv(c, tmp, sizeof tmp, 0)) > 0)
        buf.append(tmp, n);
    if (he != std::string::npos) {
        Req r;
        r.local = local;
        size_t le = buf.find("\r\n"), sp1 = buf.find(' '), sp2 = buf.find(' ', sp1 + 1);
        Resp out;
        if (sp2 > le) {
            out = error(400, "malformed request line");
        } else {
            r.method = buf.substr(0, sp1);
            std::string target = buf.substr(sp1 + 1, sp2 - sp1 - 1);
            size_t qm = target.find('?');
            r.path = target.substr(0, qm);
            r.query = qm == std::string::npos ? "" : target.substr(qm + 1);
            for (size_t i = le + 2; i < he;) {
                size_t e = buf.find("\r\n", i), colon = buf.find(':', i);
                if (colon < e) {
                    std::string k = buf.substr(i, colon - i), v = buf.substr(colon + 1, e - colon - 1);
                    for (auto& ch : k) ch = (char)std::tolower((unsigned char)ch);
                    r.h[k] = v.substr(std::min(v.find_first_not_of(" \t"), v.size()));
                }
                i = e + 2;
            }
            size_t len = r.h.count("content-length") ? std::strtoul(r.h["content-length"].c_str(), nullptr, 10) : 0;
            if (r.h.count("expect")) send_all(c, "HTTP/1.1 100 Continue\r\n\r\n");
            r.body = buf.substr(he + 4);
            while (r.body.size() < len && (n = recv(c, tmp, sizeof tmp, 0)) > 0) r.body.append(tmp, n);
            if (r.body.size() < len) {
                out = error(400, "request body cut short");
            } else {
                r.body.resize(len);
                std::unique_lock<std::mutex> lk(s->m);
                s->clients.erase(id);   // a request being answered is no longer cut by stop
                lk.unlock();
                try { out = handle(s, r); } catch (const std::exception& e) { out = error(500, e.what()); }
            }
        }
        send_all(c, "HTTP/1.1 " + std::to_string(out.status) + " " + reason(out.status) + "\r\nContent-Type: " + out.type +
                        "\r\nContent-Length: " + std::to_string(out.body.size()) + "\r\nConnection: close\r\n" +
                        (out.status == 401 ? "WWW-Authenticate: Bearer\r\n" : "") + "\r\n" + out.body);
        std::lock_guard<std::mutex> g(s->m);
        s->requests++;
        if (out.status >= 400) s->errors++;
    }
    std::lock_guard<std::mutex> g(s->m);
    s->clients.erase(id);
    sock_close(c);
    s->finished.push_back(id);
}

void accept_loop(Server* s) {
    while (s->running) {
        fd_set rd;
        FD_ZERO(&rd);
        FD_SET(s->ls, &rd);
        timeval tv{0, 200000};
        if (select((int)s->ls + 1, &rd, nullptr, nullptr, &tv) <= 0) continue;
        sockaddr_storage pa{};
        socklen_t pl = sizeof pa;
        sock_t c = accept(s->ls, (sockaddr*)&pa, &pl);
        if (c == INVALID_SOCKET) continue;
        bool local = false;
        if (pa.ss_family == AF_INET) {
            local = (ntohl(((sockaddr_in*)&pa)->sin_addr.s_addr) >> 24) == 127;
        } else if (pa.ss_family == AF_INET6) {
            const auto& a6 = ((sockaddr_in6*)&pa)->sin6_addr;
            static const uint8_t v4mapped[12] = {0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0xff, 0xff};
            local = IN6_IS_ADDR_LOOPBACK(&a6) || (std::memcmp(&a6, v4mapped, 12) == 0 && ((const uint8_t*)&a6)[12] == 127);
        }
        std::lock_guard<std::mutex> g(s->m);
        for (int id : s->finished) { s->workers[id].join(); s->workers.erase(id); }
        s->finished.clear();
        int id = ++s->next;
        s->clients[id] = c;
        s->workers[id] = std::thread(serve, s, id, c, local);
    }
}
}  // namespace

SP_EXPORT const char* spctl_version() { return kVersion; }
SP_EXPORT void* spctl_create() { return new Server(); }

SP_EXPORT void spctl_config_init(spctl_config* c) {
    *c = spctl_config{};
    c->struct_size = sizeof(spctl_config);
    c->abi_version = 1;
    c->bind_host = "127.0.0.1";
    c->port = 19380;
    c->require_auth = -1;
    c->server_name = "spctl";
    c->product_version = "";
}

// Copies everything: the caller frees the strings right after the call.
SP_EXPORT int spctl_set_config(void* h, const spctl_config* c) {
    auto* s = (Server*)h;
    if (!c || c->struct_size < sizeof(spctl_config)) return fail(s, ERR_INVALID, "config struct too small");
    if (s->running) return fail(s, ERR_STATE, "cannot change the config while running");
    std::lock_guard<std::mutex> g(s->m);
    s->cfg = *c;
    s->host = c->bind_host && *c->bind_host ? c->bind_host : "127.0.0.1";
    s->name = c->server_name ? c->server_name : "";
    s->version = c->product_version ? c->product_version : "";
    s->cfg.bind_host = s->cfg.server_name = s->cfg.product_version = nullptr;
    s->configured = true;
    return OK;
}

// Copies the table: the caller passes a temporary.
SP_EXPORT int spctl_set_backend(void* h, const spctl_backend* b) {
    auto* s = (Server*)h;
    if (!b || b->struct_size < sizeof(spctl_backend) || b->abi_version != 1 || !b->free_buf)
        return fail(s, ERR_INVALID, "backend table: need abi 1, " + std::to_string(sizeof(spctl_backend)) + " bytes and free_buf");
    if (s->running) return fail(s, ERR_STATE, "cannot change the backend while running");
    s->be = *b;
    s->has_backend = true;
    return OK;
}

SP_EXPORT int spctl_start(void* h) {
    auto* s = (Server*)h;
    if (!s->configured || !s->has_backend || s->running)
        return fail(s, ERR_STATE, s->running ? "already running" : !s->configured ? "no config set" : "no backend set");
    net_init();
    std::string where = s->host + ":" + std::to_string(s->cfg.port);
    addrinfo hints{}, *ai = nullptr;
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_flags = AI_PASSIVE;
    if (getaddrinfo(s->host.c_str(), std::to_string(s->cfg.port).c_str(), &hints, &ai) != 0 || !ai)
        return fail(s, ERR_BIND, "cannot resolve " + where);
    sock_t l = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
#if !defined(_WIN32)
    int one = 1;
    if (l != INVALID_SOCKET) setsockopt(l, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
#endif
    bool ok = l != INVALID_SOCKET && bind(l, ai->ai_addr, (socklen_t)ai->ai_addrlen) == 0 && listen(l, 16) == 0;
    std::string e = sock_err();
    freeaddrinfo(ai);
    if (!ok) {
        if (l != INVALID_SOCKET) sock_close(l);
        return fail(s, ERR_BIND, "bind " + where + ": " + e);
    }
    sockaddr_storage a{};
    socklen_t al = sizeof a;
    getsockname(l, (sockaddr*)&a, &al);
    s->port = ntohs(a.ss_family == AF_INET6 ? ((sockaddr_in6*)&a)->sin6_port : ((sockaddr_in*)&a)->sin_port);
    s->ls = l;
    s->started = Clock::now();
    s->running = true;
    s->acceptor = std::thread(accept_loop, s);
    return OK;
}

SP_EXPORT int spctl_bound_port(void* h) { return ((Server*)h)->port; }

// Stops accepting, cuts idle connections and joins every worker (a worker inside a backend call
// finishes it first). Idempotent.
SP_EXPORT int spctl_stop(void* h) {
    auto* s = (Server*)h;
    s->running = false;
    if (s->acceptor.joinable()) s->acceptor.join();
    if (s->ls != INVALID_SOCKET) sock_close(s->ls);
    s->ls = INVALID_SOCKET;
    std::map<int, std::thread> workers;
    {
        std::lock_guard<std::mutex> g(s->m);
        for (auto& c : s->clients) shutdown(c.second, SHUT_RDWR);
        workers.swap(s->workers);
    }
    for (auto& w : workers) w.second.join();
    s->finished.clear();
    return OK;
}

SP_EXPORT void spctl_destroy(void* h) {
    if (!h) return;
    spctl_stop(h);
    delete (Server*)h;
}

// A fresh 6-digit one-time pairing code, replacing any pending one, valid for ttl seconds.
SP_EXPORT int spctl_pair_begin(void* h, char* out, size_t cap, int ttl) {
    auto* s = (Server*)h;
    if (!out || cap < 7) return fail(s, ERR_INVALID, "pairing code buffer too small");
    std::lock_guard<std::mutex> g(s->m);
    s->code = rnd(6, "0123456789");
    s->code_until = Clock::now() + std::chrono::seconds(ttl);
    s->code_misses = 0;
    std::memcpy(out, s->code.c_str(), 7);
    return OK;
}

SP_EXPORT int spctl_active_token_count(void* h) {
    auto* s = (Server*)h;
    std::lock_guard<std::mutex> g(s->m);
    return (int)s->tokens.size();
}

SP_EXPORT const char* spctl_status_json(void* h) { return sp::ret(dumps(status((Server*)h))); }

SP_EXPORT const char* spctl_last_error(void* h) {
    auto* s = (Server*)h;
    std::lock_guard<std::mutex> g(s->m);
    return sp::ret(s->err);
}
