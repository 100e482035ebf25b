// Stand-in for the maker's playlist / folder model (ixrevik-scorpioplayer-playlist-folder-model):
// takes a folder listing, keeps its files, sorts them by name, tells their media kind and gives
// each a stable id (the key of stored resume positions).
#include <algorithm>
#include <cctype>
#include <cstdint>
#include <cstdio>
#include <string>
#include <vector>

#include <nlohmann/json.hpp>

#include "sp_export.h"
#include "sp_str.h"

namespace {

struct Entry {
    std::string name;
    int64_t size = -1;
};

// One model per thread: the C# sets, loads and reads on one thread.
struct Model {
    std::string backend = "local", folder = "/", error;
    std::vector<Entry> entries;
};
thread_local Model t_model;

int fail(std::string why) {
    t_model.error = std::move(why);
    return -1;
}

bool in_range(int i) { return i >= 0 && i < (int)t_model.entries.size(); }

// Natural, case-insensitive order: "ep2" before "Ep10".
bool natural_less(const std::string& a, const std::string& b) {
    size_t i = 0, j = 0;
    while (i < a.size() && j < b.size()) {
        if (std::isdigit((unsigned char)a[i]) && std::isdigit((unsigned char)b[j])) {
            size_t i0 = i, j0 = j;
            while (i0 < a.size() && a[i0] == '0') i0++;
            while (j0 < b.size() && b[j0] == '0') j0++;
            for (i = i0; i < a.size() && std::isdigit((unsigned char)a[i]); i++) {}
            for (j = j0; j < b.size() && std::isdigit((unsigned char)b[j]); j++) {}
            if (i - i0 != j - j0) return i - i0 < j - j0;
            int c = a.compare(i0, i - i0, b, j0, j - j0);
            if (c != 0) return c < 0;
            continue;
        }
        int x = std::tolower((unsigned char)a[i++]), y = std::tolower((unsigned char)b[j++]);
        if (x != y) return x < y;
    }
    if (i < a.size() || j < b.size()) return j < b.size();
    return a < b;
}

int kind_of(const std::string& name) {
    static const std::vector<std::pair<int, std::vector<std::string>>> kinds = {
        {1, {"mp4", "mkv", "mov", "avi", "m4v", "ts", "m2ts", "webm", "wmv", "mpg", "mpeg", "flv", "3gp"}},
        {2, {"mp3", "flac", "wav", "aac", "m4a", "ogg", "opus", "wma"}},
        {3, {"srt", "vtt", "ass", "ssa", "sub", "idx"}},
        {4, {"jpg", "jpeg", "png", "gif", "bmp", "webp"}},
        {5, {"m3u", "m3u8", "pls"}},
        {6, {"zip", "rar", "7z"}}};
    size_t dot = name.rfind('.');
    if (dot == std::string::npos) return 0;
    std::string ext = name.substr(dot + 1);
    std::transform(ext.begin(), ext.end(), ext.begin(), [](unsigned char c) { return (char)std::tolower(c); });
    for (auto& k : kinds)
        if (std::find(k.second.begin(), k.second.end(), ext) != k.second.end()) return k.first;
    return 0;
}

}  // namespace

SP_EXPORT int spplfm_set_backend_id(const char* id) {
    t_model.backend = id ? id : "";
    return 0;
}

SP_EXPORT int spplfm_set_folder_path(const char* path) {
    t_model.folder = path ? path : "";
    return 0;
}

// A JSON array of {"name","path","folder","size",...}; folders are left out.
SP_EXPORT int spplfm_load_listing(const char* text) {
    t_model.entries.clear();
    auto j = nlohmann::json::parse(text ? text : "", nullptr, false);
    if (!j.is_array()) return fail("listing is not a JSON array");
    try {
        for (auto& e : j) {
            if (!e.is_object() || e.value("folder", false)) continue;
            t_model.entries.push_back(Entry{e.value("name", ""), e.value("size", (int64_t)-1)});
        }
    } catch (const nlohmann::json::exception& ex) {
        t_model.entries.clear();
        return fail(std::string("bad listing entry: ") + ex.what());
    }
    return 0;
}

SP_EXPORT int spplfm_sort(int by, int desc) {
    if (by != 0) return fail("unsupported sort " + std::to_string(by));
    std::stable_sort(t_model.entries.begin(), t_model.entries.end(), [desc](const Entry& a, const Entry& b) {
        return desc ? natural_less(b.name, a.name) : natural_less(a.name, b.name);
    });
    return 0;
}

SP_EXPORT int spplfm_count() { return (int)t_model.entries.size(); }

SP_EXPORT const char* spplfm_name(int i) { return sp::ret(in_range(i) ? t_model.entries[i].name : ""); }

SP_EXPORT int64_t spplfm_size(int i) { return in_range(i) ? t_model.entries[i].size : -1; }

SP_EXPORT int spplfm_kind(int i) { return in_range(i) ? kind_of(t_model.entries[i].name) : 0; }

// The id hashes backend id, folder and name (64-bit FNV-1a, as 16 hex digits), so it is the same
// in every run.
SP_EXPORT int spplfm_item_id(int i, char* buf, size_t n) {
    if (!in_range(i)) return fail("no entry " + std::to_string(i));
    if (!buf || n < 17) return fail("id buffer too small");
    std::string s = t_model.backend + '\0' + t_model.folder + '\0' + t_model.entries[i].name;
    uint64_t h = 1469598103934665603ULL;
    for (unsigned char c : s) h = (h ^ c) * 1099511628211ULL;
    std::snprintf(buf, n, "%016llx", (unsigned long long)h);
    return 0;
}

SP_EXPORT const char* spplfm_last_error() { return sp::ret(t_model.error); }
