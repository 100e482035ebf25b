// Stand-in for the maker's remote-control protocol engine (ixrevik-scorpioplayer-remote-control-protocol):
// the phone remote's datagram codec, with pairing and HMAC-SHA256 signed messages. The wire format is ours.
//
// Datagram: "SPRC" | level u8 | fragment index u8 | fragment count u8 | 0 u8 | receiver id u32 |
// sender id u32 | key id u32 | message id u32 | payload chunk | HMAC-SHA256 over all before it.
// Numbers are big-endian. The payload is JSON: {"cmd":"Seek","pos":s,"vol":permille,"rate":permille,"uri":...}.
#include <cstdint>
#include <cstdio>
#include <cstring>
#include <map>
#include <mutex>
#include <random>
#include <string>
#include <vector>

#include <nlohmann/json.hpp>

#include "sp_export.h"

using json = nlohmann::json;
typedef std::vector<uint8_t> bytes;

namespace {

const char* const kCommands[] = {"", "TogglePlayPause", "Play", "Pause", "Stop", "FastForward", "Rewind", "Seek",
                                 "Volume", "SetVolume", "ToggleMuted", "FullScreen", "Rate", "GoBack", "PlayUri"};
const int kCommandCount = 14;
const uint8_t kLevel = 2;
const size_t kHeader = 24, kMac = 32, kChunk = 1024;

// ---- SHA-256 (FIPS 180-4) and HMAC (RFC 2104) ----
const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};

uint32_t rotr(uint32_t x, int n) { return (x >> n) | (x << (32 - n)); }
uint32_t rd32(const uint8_t* p) { return (uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3]; }
void wr32(uint8_t* p, uint32_t v) { p[0] = (uint8_t)(v >> 24); p[1] = (uint8_t)(v >> 16); p[2] = (uint8_t)(v >> 8); p[3] = (uint8_t)v; }

bytes sha256(bytes m) {
    uint32_t h[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    uint64_t bits = (uint64_t)m.size() * 8;
    m.push_back(0x80);
    while (m.size() % 64 != 56) m.push_back(0);
    for (int i = 7; i >= 0; i--) m.push_back((uint8_t)(bits >> (i * 8)));
    for (size_t off = 0; off < m.size(); off += 64) {
        uint32_t w[64], v[8];
        for (int i = 0; i < 16; i++) w[i] = rd32(&m[off + 4 * i]);
        for (int i = 16; i < 64; i++)
            w[i] = w[i - 16] + w[i - 7] + (rotr(w[i - 15], 7) ^ rotr(w[i - 15], 18) ^ (w[i - 15] >> 3)) +
                   (rotr(w[i - 2], 17) ^ rotr(w[i - 2], 19) ^ (w[i - 2] >> 10));
        memcpy(v, h, sizeof v);
        for (int i = 0; i < 64; i++) {
            uint32_t t1 = v[7] + (rotr(v[4], 6) ^ rotr(v[4], 11) ^ rotr(v[4], 25)) + ((v[4] & v[5]) ^ (~v[4] & v[6])) + K[i] + w[i];
            uint32_t t2 = (rotr(v[0], 2) ^ rotr(v[0], 13) ^ rotr(v[0], 22)) + ((v[0] & v[1]) ^ (v[0] & v[2]) ^ (v[1] & v[2]));
            memmove(v + 1, v, 7 * sizeof(uint32_t));
            v[4] += t1;
            v[0] = t1 + t2;
        }
        for (int i = 0; i < 8; i++) h[i] += v[i];
    }
    bytes out(32);
    for (int i = 0; i < 8; i++) wr32(&out[4 * i], h[i]);
    return out;
}

bytes hmac(bytes key, const uint8_t* data, size_t n) {
    if (key.size() > 64) key = sha256(key);
    key.resize(64, 0);
    bytes in(64), out(64);
    for (int i = 0; i < 64; i++) { in[i] = key[i] ^ 0x36; out[i] = key[i] ^ 0x5c; }
    in.insert(in.end(), data, data + n);
    bytes inner = sha256(in);
    out.insert(out.end(), inner.begin(), inner.end());
    return sha256(out);
}

const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

std::string b64(const bytes& b) {
    std::string s;
    for (size_t i = 0; i < b.size(); i += 3) {
        size_t n = b.size() - i < 3 ? b.size() - i : 3;
        uint32_t v = 0;
        for (size_t j = 0; j < 3; j++) v = v << 8 | (j < n ? b[i + j] : 0);
        for (size_t j = 0; j < 4; j++) s += j <= n ? B64[v >> (18 - 6 * j) & 63] : '=';
    }
    return s;
}

bool unb64(const std::string& s, bytes& out) {
    uint32_t v = 0;
    int bits = 0;
    for (char c : s) {
        if (c == '=') break;
        const char* p = c ? strchr(B64, c) : nullptr;
        if (!p) return false;
        v = v << 6 | (uint32_t)(p - B64);
        if ((bits += 6) >= 8) out.push_back((uint8_t)(v >> (bits -= 8)));
    }
    return !out.empty();
}

// ---- State: pairing and keys are shared by all threads; a decode's result belongs to its thread ----
struct Key { uint32_t key_id; bytes secret; };
struct Partial { uint32_t msg_id; std::vector<std::string> parts; size_t have; };
struct Sender { uint32_t sender_id, key_id; bytes secret; };
struct Result { int cmd = 0, vol = -1, rate = -1, level = 0; uint64_t pos = 0; std::string uri; };

std::mutex mu;
std::random_device rng;                       // secrets and ids come from the system source
uint32_t own_id, key_serial, next_msg = 1;    // own_id: this receiver in the current pairing
std::map<uint32_t, Key> keys;                 // sender id -> its registered key
std::map<uint32_t, Partial> partials;         // sender id -> the message being reassembled
Sender self;                                  // this side as a sender (sprc_v2_accept_pairing)
thread_local Result res;
thread_local std::string err;

int fail(std::string e) { err = std::move(e); return -1; }
uint32_t random_id() { uint32_t v; do v = rng(); while (v == 0); return v; }

}  // namespace

// Returns 1 when a whole command was decoded, 0 for a fragment of an unfinished message, -1 when
// the datagram is rejected (sprc_last_error says why).
SP_EXPORT int sprc_decode(const uint8_t* d, size_t n) {
    res = Result();
    if (!d || n < kHeader + kMac || memcmp(d, "SPRC", 4) != 0) return fail("not a remote-control datagram");
    if (d[4] != kLevel) return fail("unsupported protocol level " + std::to_string(d[4]));
    uint32_t receiver = rd32(d + 8), sender = rd32(d + 12), key_id = rd32(d + 16), msg = rd32(d + 20);
    size_t idx = d[5], count = d[6];
    std::string payload;
    {
        std::lock_guard<std::mutex> lock(mu);
        if (receiver != own_id) return fail("datagram for receiver " + std::to_string(receiver) + ", not this one");
        auto k = keys.find(sender);
        if (k == keys.end() || k->second.key_id != key_id) return fail("unpaired sender " + std::to_string(sender));
        if (memcmp(hmac(k->second.secret, d, n - kMac).data(), d + n - kMac, kMac) != 0)
            return fail("bad signature from sender " + std::to_string(sender));
        if (idx >= count) return fail("bad fragment " + std::to_string(idx) + " of " + std::to_string(count));
        Partial& p = partials[sender];
        if (p.msg_id != msg || p.parts.size() != count) p = Partial{msg, std::vector<std::string>(count), 0};
        if (p.parts[idx].empty()) p.have++;
        p.parts[idx].assign((const char*)d + kHeader, n - kHeader - kMac);
        if (p.have < count) return 0;
        for (auto& s : p.parts) payload += s;
        partials.erase(sender);
    }
    try {
        json j = json::parse(payload);
        std::string cmd = j.at("cmd").get<std::string>();
        for (int i = 1; i <= kCommandCount; i++)
            if (cmd == kCommands[i]) res.cmd = i;
        if (!res.cmd) return fail("unknown command " + cmd);
        res.pos = j.value("pos", (uint64_t)0);
        res.vol = j.value("vol", -1);
        res.rate = j.value("rate", -1);
        res.uri = j.value("uri", "");
        res.level = d[4];
    } catch (const json::exception&) {
        res = Result();
        return fail("malformed command payload");
    }
    return 1;
}

SP_EXPORT int sprc_command() { return res.cmd; }
SP_EXPORT const char* sprc_command_name(int id) { return id > 0 && id <= kCommandCount ? kCommands[id] : ""; }
SP_EXPORT uint64_t sprc_position() { return res.pos; }
SP_EXPORT int sprc_volume_permille() { return res.vol; }
SP_EXPORT int sprc_rate_permille() { return res.rate; }
SP_EXPORT const char* sprc_uri() { return res.uri.c_str(); }
SP_EXPORT int sprc_negotiated_level() { return res.level; }
SP_EXPORT const char* sprc_last_error() { return err.c_str(); }

// A new pairing for this receiver: a fresh secret, receiver id, sender id and key id, written as
// the JSON a phone takes (NUL-terminated). Returns its length.
SP_EXPORT int sprc_v2_begin_pairing(const char* device_id, char* out, size_t cap) {
    std::lock_guard<std::mutex> lock(mu);
    bytes secret(32);
    for (auto& b : secret) b = (uint8_t)rng();
    uint32_t receiver = random_id();
    std::string s = json{{"v", kLevel}, {"device", device_id ? device_id : ""}, {"receiverId", receiver},
                         {"senderId", random_id()}, {"keyId", key_serial + 1}, {"secret", b64(secret)}}.dump();
    if (!out || cap < s.size() + 1) return fail("pairing JSON needs " + std::to_string(s.size() + 1) + " bytes");
    memcpy(out, s.c_str(), s.size() + 1);
    own_id = receiver;
    key_serial++;
    return (int)s.size();
}

// The six digits both sides show, so the user can see they hold the same secret.
SP_EXPORT int sprc_v2_pairing_code(const char* secret_b64, char* out7, size_t cap) {
    bytes secret;
    if (!secret_b64 || !unb64(secret_b64, secret)) return fail("pairing secret is not base64");
    if (!out7 || cap < 7) return fail("pairing code needs 7 bytes");
    snprintf(out7, cap, "%06u", (unsigned)(rd32(sha256(secret).data()) % 1000000u));
    return 0;
}

// This side takes the sender role in the pairing the JSON describes.
SP_EXPORT int sprc_v2_accept_pairing(const char* pairing_json, uint32_t role_sender_id) {
    try {
        json j = json::parse(pairing_json ? pairing_json : "");
        bytes secret;
        if (!unb64(j.at("secret").get<std::string>(), secret)) return fail("pairing secret is not base64");
        std::lock_guard<std::mutex> lock(mu);
        self = Sender{role_sender_id, j.at("keyId").get<uint32_t>(), secret};
        return 0;
    } catch (const json::exception&) {
        return fail("malformed pairing JSON");
    }
}

SP_EXPORT int sprc_v2_register_key(uint32_t sender_id, const char* secret_b64, uint32_t key_id) {
    bytes secret;
    if (!secret_b64 || !unb64(secret_b64, secret)) return fail("key secret is not base64");
    std::lock_guard<std::mutex> lock(mu);
    keys[sender_id] = Key{key_id, secret};
    return 0;
}

SP_EXPORT void sprc_v2_reset_keys() {
    std::lock_guard<std::mutex> lock(mu);
    keys.clear();
    partials.clear();
}

typedef void (*sprc_fragment_fn)(void* ctx, const uint8_t* datagram, size_t len, int frag_idx, int frag_count);

// Signs the payload as this side's sender and hands each fragment to cb (outside the lock).
// Returns the number of fragments.
SP_EXPORT int sprc_v2_send(const char* payload_json, uint32_t receiver_id, sprc_fragment_fn cb, void* ctx) {
    std::string p = payload_json ? payload_json : "";
    size_t count = p.empty() ? 1 : (p.size() + kChunk - 1) / kChunk;
    std::vector<bytes> out;
    {
        std::lock_guard<std::mutex> lock(mu);
        if (self.secret.empty()) return fail("not paired: no pairing accepted");
        if (count > 255) return fail("payload too large");
        uint32_t msg = next_msg++;
        for (size_t i = 0; i < count; i++) {
            bytes d(kHeader);
            memcpy(d.data(), "SPRC", 4);
            d[4] = kLevel;
            d[5] = (uint8_t)i;
            d[6] = (uint8_t)count;
            wr32(&d[8], receiver_id);
            wr32(&d[12], self.sender_id);
            wr32(&d[16], self.key_id);
            wr32(&d[20], msg);
            std::string chunk = p.substr(i * kChunk, kChunk);
            d.insert(d.end(), chunk.begin(), chunk.end());
            bytes mac = hmac(self.secret, d.data(), d.size());
            d.insert(d.end(), mac.begin(), mac.end());
            out.push_back(std::move(d));
        }
    }
    for (size_t i = 0; i < out.size(); i++)
        if (cb) cb(ctx, out[i].data(), out[i].size(), (int)i, (int)count);
    return (int)count;
}
