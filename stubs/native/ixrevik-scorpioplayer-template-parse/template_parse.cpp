// Stand-in for the maker's template engine (ixrevik-scorpioplayer-template-parse): loads the
// bundle, renders a template page into a flat node list, translates and filters by context.
//
// The bundle is ours: a JSON document {"defaultLanguage", "featureFlags": {name: bool},
// "strings": {lang: {key: text}}, "entries": {name: template}}. Its entries are the templates,
// one string catalogue per language and the feature flags. A template is a page group
// {"Settings": [section]} (or the array of sections itself); a section is {Key, DisplayName,
// Items: [item]}; an item is {Key, DisplayName, Type, DefaultValue, Path, Handler, Subtitle,
// Placeholder, Url, Icon, Values, Extension, AdvanceMenu}, and a PageGroup item holds its child
// page as "Settings" (sections) or "Items" (one headerless section). Sections and items show only
// where their Platforms, Devices, FormFactors, MinAppVersion, MaxAppVersion and FeatureFlag allow.
#include <algorithm>
#include <cctype>
#include <cstdint>
#include <cstdlib>
#include <map>
#include <mutex>
#include <sstream>
#include <string>
#include <vector>
#include <nlohmann/json.hpp>
#include "sp_export.h"
#include "sp_str.h"

using nlohmann::json;

namespace {

struct Node {
    std::string kind, section, text, path;
    int parent = -1;
    json raw;  // the section or item as written
};

std::mutex mu;
std::map<std::string, json> bundle;     // templates of the loaded bundle
std::map<std::string, json> added;      // sptpl_add_template: kept across bundle loads
std::map<std::string, std::map<std::string, std::string>> catalogues;
std::map<std::string, std::string> sectionTitles;  // section key -> text of its last render
json bundleFlags = json::object();
std::map<std::string, bool> flags;
std::string defaultLanguage = "en-US", language, platform, device, formFactor, appVersion;
int entryCount = 0;

thread_local std::vector<Node> nodes;
thread_local std::vector<std::string> warnings;
thread_local std::string lastError;

int fail(const std::string& e) { lastError = e; return -1; }

std::string text(const json& v) {
    if (v.is_null()) return "";
    if (v.is_string()) return v.get<std::string>();
    if (v.is_boolean()) return v.get<bool>() ? "True" : "False";
    return v.dump();
}

std::string field(const json& o, const char* k) {
    return o.is_object() && o.contains(k) ? text(o[k]) : "";
}

const json* dotted(const json& o, const std::string& path) {
    const json* cur = &o;
    std::stringstream ss(path);
    for (std::string seg; std::getline(ss, seg, '.');) {
        if (!cur->is_object() || !cur->contains(seg)) return nullptr;
        cur = &(*cur)[seg];
    }
    return cur->is_null() ? nullptr : cur;
}

std::string lower(std::string s) {
    std::transform(s.begin(), s.end(), s.begin(), [](unsigned char c) { return (char)std::tolower(c); });
    return s;
}

// Catalogue lookup in the current language, its neutral parent, then the bundle's default.
bool lookup(const std::string& key, std::string& out) {
    std::string lang = language.empty() ? defaultLanguage : language;
    for (const std::string& l : {lang, lang.substr(0, lang.find('-')), defaultLanguage}) {
        auto c = catalogues.find(l);
        if (c == catalogues.end()) continue;
        auto s = c->second.find(key);
        if (s != c->second.end()) { out = s->second; return true; }
    }
    return false;
}

// A display name is itself a catalogue key; a miss shows it as written.
std::string tr(const std::string& key) {
    std::string out;
    return lookup(key, out) ? out : key;
}

// A section id resolves through the catalogue, then the title it last rendered with.
std::string translate(const std::string& key) {
    std::string out;
    if (lookup(key, out)) return out;
    auto t = sectionTitles.find(key);
    return t != sectionTitles.end() ? t->second : key;
}

int compareVersions(const std::string& a, const std::string& b) {
    std::stringstream sa(a), sb(b);
    std::string pa, pb;
    while (true) {
        bool ha = (bool)std::getline(sa, pa, '.'), hb = (bool)std::getline(sb, pb, '.');
        if (!ha && !hb) return 0;
        long va = ha ? std::atol(pa.c_str()) : 0, vb = hb ? std::atol(pb.c_str()) : 0;
        if (va != vb) return va < vb ? -1 : 1;
    }
}

// Whether the context value passes a list filter: an unset context or an absent list lets
// everything through.
bool listed(const json& o, const char* k, const std::string& ctx) {
    if (ctx.empty() || !o.contains(k) || !o[k].is_array()) return true;
    for (const auto& v : o[k])
        if (v.is_string() && lower(v.get<std::string>()) == lower(ctx)) return true;
    return false;
}

bool visible(const json& o) {
    if (!o.is_object()) return false;
    if (!listed(o, "Platforms", platform) || !listed(o, "Devices", device) || !listed(o, "FormFactors", formFactor))
        return false;
    if (!appVersion.empty()) {
        std::string lo = field(o, "MinAppVersion"), hi = field(o, "MaxAppVersion");
        if (!lo.empty() && compareVersions(appVersion, lo) < 0) return false;
        if (!hi.empty() && compareVersions(appVersion, hi) > 0) return false;
    }
    std::string flag = field(o, "FeatureFlag");
    if (!flag.empty()) {
        auto f = flags.find(flag);
        if (f == flags.end() || !f->second) return false;
    }
    return true;
}

std::string pathOf(const json& item) {
    std::string p = field(item, "Path");
    return p.empty() ? field(item, "Key") : p;
}

// A page is its list of sections; "Items" alone makes one headerless section.
json sectionsOf(const json& page) {
    if (page.is_array()) return page;
    if (page.contains("Settings")) return page["Settings"];
    if (page.contains("Items")) return json::array({json{{"Items", page["Items"]}}});
    return json::array();
}

void flatten(const json& sections) {
    std::map<std::string, int> seen;
    for (const auto& sec : sections) {
        if (!visible(sec)) continue;
        std::string id = field(sec, "Key");
        int parent = -1;
        if (!id.empty()) {
            std::string name = field(sec, "DisplayName");
            std::string title = name.empty() ? tr(id) : tr(name);
            sectionTitles[id] = title;
            parent = (int)nodes.size();
            nodes.push_back({"section", id, title, id, -1, sec});
        }
        if (!sec.contains("Items")) continue;
        for (const auto& item : sec["Items"]) {
            if (!visible(item)) continue;
            std::string type = field(item, "Type"), key = field(item, "Key");
            std::string kind = type == "Separator" ? "separator" : type == "PageGroup" ? "group" : "item";
            if (!key.empty() && seen[key]++ == 1) warnings.push_back("key " + key + " repeats on this page");
            nodes.push_back({kind, id, tr(field(item, "DisplayName")), pathOf(item), parent, item});
        }
    }
}

const json* findTemplate(const std::string& name) {
    auto a = added.find(name);
    if (a != added.end()) return &a->second;
    auto b = bundle.find(name);
    return b != bundle.end() ? &b->second : nullptr;
}

}  // namespace

SP_EXPORT int sptpl_init() { return 0; }
SP_EXPORT const char* sptpl_version() { return "sptpl stand-in 1.0"; }
SP_EXPORT const char* sptpl_last_error() { return sp::ret(lastError); }

SP_EXPORT int sptpl_load_bundle_bytes(const uint8_t* buf, size_t len) {
    json doc = json::parse(buf, buf + len, nullptr, false);
    if (!doc.is_object() || !doc.contains("entries") || !doc["entries"].is_object())
        return fail("bundle is not a JSON object with entries");
    std::lock_guard<std::mutex> lock(mu);
    bundle.clear();
    catalogues.clear();
    for (auto& [name, t] : doc["entries"].items()) bundle[name] = t;
    if (doc.contains("strings"))
        for (auto& [lang, c] : doc["strings"].items())
            for (auto& [k, v] : c.items()) catalogues[lang][k] = text(v);
    bundleFlags = doc.value("featureFlags", json::object());
    defaultLanguage = doc.value("defaultLanguage", "en-US");
    entryCount = (int)(bundle.size() + catalogues.size() + (bundleFlags.empty() ? 0 : 1));
    return 0;
}

SP_EXPORT int sptpl_entry_count() { std::lock_guard<std::mutex> lock(mu); return entryCount; }
SP_EXPORT int sptpl_template_count() { std::lock_guard<std::mutex> lock(mu); return (int)bundle.size(); }

SP_EXPORT int sptpl_add_template(const char* name, const char* body) {
    if (!name || !*name) return fail("template name is empty");
    json t = json::parse(body ? body : "", nullptr, false);
    if (!t.is_object() && !t.is_array()) return fail(std::string(name) + " is not a JSON template");
    std::lock_guard<std::mutex> lock(mu);
    added[name] = std::move(t);
    return 0;
}

SP_EXPORT int sptpl_has_template(const char* name) {
    std::lock_guard<std::mutex> lock(mu);
    return name && findTemplate(name) ? 1 : 0;
}

SP_EXPORT int sptpl_set_language(const char* v) { std::lock_guard<std::mutex> lock(mu); language = v ? v : ""; return 0; }
SP_EXPORT const char* sptpl_language() {
    std::lock_guard<std::mutex> lock(mu);
    return sp::ret(language.empty() ? defaultLanguage : language);
}
SP_EXPORT int sptpl_set_platform(const char* v) { std::lock_guard<std::mutex> lock(mu); platform = v ? v : ""; return 0; }
SP_EXPORT int sptpl_set_device(const char* v) { std::lock_guard<std::mutex> lock(mu); device = v ? v : ""; return 0; }
SP_EXPORT int sptpl_set_form_factor(const char* v) { std::lock_guard<std::mutex> lock(mu); formFactor = v ? v : ""; return 0; }
SP_EXPORT int sptpl_set_app_version(const char* v) { std::lock_guard<std::mutex> lock(mu); appVersion = v ? v : ""; return 0; }
SP_EXPORT int sptpl_use_bundle_feature_flags() {
    std::lock_guard<std::mutex> lock(mu);
    flags.clear();
    for (auto& [k, v] : bundleFlags.items()) flags[k] = v.is_boolean() && v.get<bool>();
    return 0;
}

SP_EXPORT const char* sptpl_translate(const char* key) {
    std::lock_guard<std::mutex> lock(mu);
    return sp::ret(translate(key ? key : ""));
}

// Pages are never expanded inline, so the depth limit changes nothing.
SP_EXPORT int sptpl_set_max_depth(int) { return 0; }

SP_EXPORT int sptpl_render(const char* name, const char* pageKey) {
    nodes.clear();
    warnings.clear();
    std::lock_guard<std::mutex> lock(mu);
    const json* t = name ? findTemplate(name) : nullptr;
    if (!t) return fail(std::string("no template named ") + (name ? name : ""));
    json page = *t;
    std::stringstream ss(pageKey ? pageKey : "");
    for (std::string seg; std::getline(ss, seg, '/');) {
        if (seg.empty()) continue;
        json sections = sectionsOf(page), next;
        for (const auto& sec : sections)
            if (visible(sec) && sec.contains("Items"))
                for (const auto& item : sec["Items"])
                    if (next.is_null() && field(item, "Type") == "PageGroup" && visible(item) && pathOf(item) == seg) next = item;
        if (next.is_null()) return fail("no page " + std::string(pageKey) + " in " + name);
        page = std::move(next);
    }
    flatten(sectionsOf(page));
    return 0;
}

SP_EXPORT int sptpl_node_count() { return (int)nodes.size(); }

SP_EXPORT const char* sptpl_node_field(int i, const char* f) {
    if (i < 0 || i >= (int)nodes.size() || !f) return sp::ret("");
    const Node& n = nodes[i];
    std::string k = f;
    if (k == "kind") return sp::ret(n.kind);
    if (k == "section") return sp::ret(n.section);
    if (k == "text") return sp::ret(n.text);
    if (k == "path") return sp::ret(n.path);
    if (k == "parent") return sp::ret(std::to_string(n.parent));
    if (k == "depth") return sp::ret("0");
    if (k == "key") return sp::ret(field(n.raw, "Key"));
    if (k == "type") return sp::ret(field(n.raw, "Type"));
    if (k == "default") return sp::ret(field(n.raw, "DefaultValue"));
    if (k == "subtitle" || k == "placeholder" || k == "url" || k == "icon" || k == "handler") {
        k[0] = (char)std::toupper(k[0]);
        return sp::ret(field(n.raw, k.c_str()));
    }
    // An advanced-menu row carries its handler code in DefaultValue.
    if (k == "am.NativeHandlerCode" && !dotted(n.raw, "AdvanceMenu.NativeHandlerCode")
        && field(n.raw, "Type") == "NativeHandlerAdvanceMenu")
        return sp::ret(field(n.raw, "DefaultValue"));
    if (k.rfind("am.", 0) == 0) k = "AdvanceMenu." + k.substr(3);
    else if (k.rfind("ext.", 0) == 0) k = "Extension." + k.substr(4);
    const json* v = dotted(n.raw, k);
    return sp::ret(v ? text(*v) : "");
}

SP_EXPORT int sptpl_node_field_is_null(int i, const char* f) {
    if (i < 0 || i >= (int)nodes.size() || !f) return 1;
    std::string k = f;
    if (k == "depth" || k == "parent" || k == "kind" || k == "section" || k == "text" || k == "path") return 0;
    return std::string(sptpl_node_field(i, f)).empty() ? 1 : 0;
}

namespace {
const json* values(int i) {
    if (i < 0 || i >= (int)nodes.size()) return nullptr;
    const json& raw = nodes[i].raw;
    return raw.contains("Values") && raw["Values"].is_array() ? &raw["Values"] : nullptr;
}
}  // namespace

SP_EXPORT int sptpl_node_value_count(int i) {
    const json* v = values(i);
    return v ? (int)v->size() : 0;
}

// A value is an object {Key, DisplayName, Type, DefaultValue, Enabled} or a plain string that is
// its own key and text.
SP_EXPORT const char* sptpl_node_value_field(int i, int v, const char* f) {
    const json* vs = values(i);
    if (!vs || v < 0 || v >= (int)vs->size() || !f) return sp::ret("");
    const json& val = (*vs)[v];
    std::string k = f;
    if (val.is_string()) return sp::ret(k == "key" || k == "text" ? val.get<std::string>() : "");
    if (k == "text") {
        std::lock_guard<std::mutex> lock(mu);
        return sp::ret(tr(field(val, "DisplayName")));
    }
    const char* name = k == "key" ? "Key" : k == "type" ? "Type" : k == "default" ? "DefaultValue" : k == "enabled" ? "Enabled" : "";
    return sp::ret(field(val, name));
}

SP_EXPORT int sptpl_warning_count() { return (int)warnings.size(); }
SP_EXPORT const char* sptpl_warning(int i) {
    return sp::ret(i >= 0 && i < (int)warnings.size() ? warnings[i] : "");
}
