// Stand-in for the maker's home rows engine (ixrevik-scorpioplayer-media-library-home-rows-model):
// builds the Home rows from the items, libraries and resume positions the player hands in.
#include <algorithm>
#include <mutex>
#include <string>
#include <vector>
#include <nlohmann/json.hpp>
#include "sp_export.h"
#include "sp_str.h"

using nlohmann::json;

namespace {
struct Item { std::string id, title, library, folder; long long added_ms; bool playable; };
struct Cell { const Item* item; double resume_s; int action; };
struct Row { std::string key, title; std::vector<Cell> cells; };

// One model for the process: the player refreshes on one thread and reads rows and the
// selected item later from the UI and agent threads.
std::mutex mu;
int row_cap = 0;               // 0 = no cap
double min_resume_s = 5;       // shorter positions start from the beginning
std::vector<Item> items;
std::vector<std::pair<std::string, double>> watch;   // item id -> position, in store order
std::vector<Row> rows;
std::string last_error;
int detail_action = -1;
double detail_pos = 0;

int fail(std::string e) { last_error = std::move(e); return -1; }

const Item* find_item(const std::string& id) {
    for (auto& it : items) if (it.id == id) return &it;
    return nullptr;
}

// A stored position resumes once it reaches min_resume_s.
Cell cell_for(const Item& it) {
    for (auto& w : watch)
        if (w.first == it.id && w.second >= min_resume_s) return {&it, w.second, 1};
    return {&it, 0, 0};
}

const Cell* cell_at(int r, int c) {
    if (r < 0 || r >= (int)rows.size() || c < 0 || c >= (int)rows[r].cells.size()) return nullptr;
    return &rows[r].cells[c];
}

void build_rows(const json& libraries) {
    rows.clear();
    Row cont{"continue_watching", "Continue Watching", {}};
    for (auto& w : watch) {
        const Item* it = find_item(w.first);
        if (it && w.second >= min_resume_s) cont.cells.push_back({it, w.second, 1});
    }
    if (!cont.cells.empty()) rows.push_back(std::move(cont));

    std::vector<const Item*> recent;
    for (auto& it : items) recent.push_back(&it);
    std::stable_sort(recent.begin(), recent.end(),
                     [](const Item* a, const Item* b) { return a->added_ms > b->added_ms; });
    Row rec{"recently_added", "Recently Added", {}};
    for (auto* it : recent) rec.cells.push_back(cell_for(*it));
    if (!rec.cells.empty()) rows.push_back(std::move(rec));

    // A library id is "lib:<library>" or, for a local folder, "lib:<library>:<folder>".
    for (auto& lib : libraries) {
        std::string id = lib.value("id", "");
        Row row{id, lib.value("title", id), {}};
        for (auto& it : items)
            if (id == "lib:" + it.library || id == "lib:" + it.library + ":" + it.folder)
                row.cells.push_back(cell_for(it));
        if (!row.cells.empty()) rows.push_back(std::move(row));
    }
    if (row_cap > 0 && (int)rows.size() > row_cap) rows.resize(row_cap);
}
}  // namespace

SP_EXPORT const char* sphrm_version() { return "1.0.0"; }

SP_EXPORT int sphrm_clear() {
    std::lock_guard<std::mutex> g(mu);
    items.clear();
    watch.clear();
    rows.clear();
    last_error.clear();
    detail_action = -1;
    detail_pos = 0;
    return 0;
}

SP_EXPORT int sphrm_set_row_cap(int n) {
    std::lock_guard<std::mutex> g(mu);
    row_cap = n > 0 ? n : 0;
    return 0;
}

// NULL restores the defaults; otherwise {"min_resume_s": seconds}.
SP_EXPORT int sphrm_set_resume_settings(const char* settings) {
    std::lock_guard<std::mutex> g(mu);
    min_resume_s = 5;
    if (!settings || !*settings) return 0;
    json s = json::parse(settings, nullptr, false);
    if (!s.is_object()) return fail("resume settings are not a JSON object");
    if (s.contains("min_resume_s") && s["min_resume_s"].is_number()) min_resume_s = s["min_resume_s"];
    return 0;
}

SP_EXPORT int sphrm_load_inputs(const char* inputs) {
    std::lock_guard<std::mutex> g(mu);
    items.clear();
    watch.clear();
    rows.clear();
    json in = json::parse(inputs ? inputs : "", nullptr, false);
    if (!in.is_object()) return fail("home inputs are not a JSON object");
    try {
        for (auto& j : in.value("items", json::array())) {
            Item it{j.value("id", ""), j.value("title", ""), j.value("library", ""), j.value("folder", ""),
                    j.value("added_ms", 0LL), false};
            if (it.id.empty() || find_item(it.id)) continue;
            if (it.title.empty()) it.title = it.id;
            for (auto& s : j.value("sources", json::array()))
                if (s.value("active", true) && !s.value("url", "").empty()) it.playable = true;
            items.push_back(std::move(it));
        }
        for (auto& w : in.value("watch", json::array()))
            watch.emplace_back(w.value("item_id", ""), w.value("position_s", 0.0));
        build_rows(in.value("library", json::array()));
    } catch (const json::exception& e) {
        items.clear();
        watch.clear();
        rows.clear();
        return fail(std::string("home inputs: ") + e.what());
    }
    return 0;
}

SP_EXPORT const char* sphrm_last_error() {
    std::lock_guard<std::mutex> g(mu);
    return sp::ret(last_error);
}

SP_EXPORT int sphrm_row_count() {
    std::lock_guard<std::mutex> g(mu);
    return (int)rows.size();
}

SP_EXPORT const char* sphrm_row_key(int r) {
    std::lock_guard<std::mutex> g(mu);
    return sp::ret(r >= 0 && r < (int)rows.size() ? rows[r].key : "");
}

SP_EXPORT const char* sphrm_row_title(int r) {
    std::lock_guard<std::mutex> g(mu);
    return sp::ret(r >= 0 && r < (int)rows.size() ? rows[r].title : "");
}

SP_EXPORT int sphrm_row_cell_count(int r) {
    std::lock_guard<std::mutex> g(mu);
    return r >= 0 && r < (int)rows.size() ? (int)rows[r].cells.size() : 0;
}

SP_EXPORT const char* sphrm_row_cell_json(int r, int c) {
    std::lock_guard<std::mutex> g(mu);
    const Cell* cell = cell_at(r, c);
    if (!cell) return sp::ret("");
    return sp::ret(json{{"item_id", cell->item->id}, {"title", cell->item->title},
                        {"resume_position_s", cell->resume_s}}.dump());
}

SP_EXPORT const char* sphrm_row_cell_title(int r, int c) {
    std::lock_guard<std::mutex> g(mu);
    const Cell* cell = cell_at(r, c);
    return sp::ret(cell ? cell->item->title : "");
}

SP_EXPORT int sphrm_row_cell_resume_action(int r, int c) {
    std::lock_guard<std::mutex> g(mu);
    const Cell* cell = cell_at(r, c);
    return cell ? cell->action : 0;
}

SP_EXPORT int sphrm_row_cell_playable(int r, int c) {
    std::lock_guard<std::mutex> g(mu);
    const Cell* cell = cell_at(r, c);
    return cell && cell->item->playable ? 1 : 0;
}

// Selects the item whose resume decision the detail getters then report: 1 = resume at the
// stored position, 0 = start from the beginning.
SP_EXPORT int sphrm_select_item(const char* id) {
    std::lock_guard<std::mutex> g(mu);
    const Item* it = find_item(id ? id : "");
    if (!it) {
        detail_action = -1;
        detail_pos = 0;
        return fail(std::string("unknown home item: ") + (id ? id : ""));
    }
    Cell cell = cell_for(*it);
    detail_action = cell.action;
    detail_pos = cell.resume_s;
    return 0;
}

SP_EXPORT int sphrm_detail_resume_action() {
    std::lock_guard<std::mutex> g(mu);
    return detail_action;
}

SP_EXPORT double sphrm_detail_resume_position_s() {
    std::lock_guard<std::mutex> g(mu);
    return detail_pos;
}
