// Stand-in for the maker's media hash engine (ixrevik-scorpioplayer-media-hash): the two hashes
// subtitle providers match a local file by, the shooter hash and the OpenSubtitles hash.
#include <cmath>
#include <cstdint>
#include <cstdio>
#include <filesystem>
#include <fstream>
#include <string>
#include <system_error>
#include <vector>
#include "sp_export.h"
#include "sp_str.h"

namespace {
// Result of this thread's most recent hash call.
thread_local std::string result;

// MD5 (RFC 1321) of a buffer, as lower-case hex.
std::string md5_hex(const unsigned char* data, size_t len) {
    static const int S[4][4] = {{7, 12, 17, 22}, {5, 9, 14, 20}, {4, 11, 16, 23}, {6, 10, 15, 21}};
    uint32_t h[4] = {0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476};
    std::vector<unsigned char> m(data, data + len);
    m.push_back(0x80);
    while (m.size() % 64 != 56) m.push_back(0);
    for (int i = 0; i < 8; i++) m.push_back((unsigned char)((uint64_t)len * 8 >> (8 * i)));
    for (size_t off = 0; off < m.size(); off += 64) {
        uint32_t w[16], a = h[0], b = h[1], c = h[2], d = h[3];
        for (int i = 0; i < 16; i++)
            w[i] = m[off + 4 * i] | m[off + 4 * i + 1] << 8 | m[off + 4 * i + 2] << 16 | (uint32_t)m[off + 4 * i + 3] << 24;
        for (int i = 0; i < 64; i++) {
            uint32_t f;
            int g;
            if (i < 16) { f = (b & c) | (~b & d); g = i; }
            else if (i < 32) { f = (d & b) | (~d & c); g = (5 * i + 1) % 16; }
            else if (i < 48) { f = b ^ c ^ d; g = (3 * i + 5) % 16; }
            else { f = c ^ (b | ~d); g = (7 * i) % 16; }
            uint32_t k = (uint32_t)std::floor(std::fabs(std::sin(i + 1.0)) * 4294967296.0);
            uint32_t x = a + f + k + w[g];
            int s = S[i / 16][i % 4];
            a = d; d = c; c = b;
            b += (x << s) | (x >> (32 - s));
        }
        h[0] += a; h[1] += b; h[2] += c; h[3] += d;
    }
    std::string hex;
    char byte[3];
    for (uint32_t v : h)
        for (int i = 0; i < 4; i++) { std::snprintf(byte, sizeof byte, "%02x", (v >> (8 * i)) & 0xff); hex += byte; }
    return hex;
}

// Opens a UTF-8 path and reports its size; -1 when it cannot be read.
int64_t open_file(const char* path, std::ifstream& f) {
    if (!path || !*path) return -1;
    std::error_code ec;
    auto p = std::filesystem::u8path(path);
    auto size = std::filesystem::file_size(p, ec);
    if (ec) return -1;
    f.open(p, std::ios::binary);
    return f ? (int64_t)size : -1;
}

std::vector<unsigned char> read_at(std::ifstream& f, int64_t off, size_t n) {
    std::vector<unsigned char> buf(n);
    f.clear();
    f.seekg(off);
    f.read((char*)buf.data(), (std::streamsize)n);
    buf.resize((size_t)f.gcount());
    return buf;
}
}  // namespace

// Shooter hash: MD5 of the 4 KiB blocks at 4 KiB, 2/3, 1/3 and 8 KiB before the end, joined by
// ';'. Files under 8 KiB have no such blocks. The fallback name is not needed to hash.
SP_EXPORT int spmhash_shooter_file(const char* path, const char* /*fallbackName*/) {
    result.clear();
    std::ifstream f;
    int64_t size = open_file(path, f);
    if (size < 8192) return -1;
    for (int64_t off : {(int64_t)4096, size / 3 * 2, size / 3, size - 8192}) {
        auto block = read_at(f, off, 4096);
        if (block.empty()) { result.clear(); return -1; }
        result += (result.empty() ? "" : ";") + md5_hex(block.data(), block.size());
    }
    return 0;
}

// OpenSubtitles hash: the file size plus the 64-bit little-endian words of the first and the
// last 64 KiB, as 16 hex digits. Files under 64 KiB have no such blocks.
SP_EXPORT int spmhash_opensubtitles_file(const char* path) {
    result.clear();
    std::ifstream f;
    int64_t size = open_file(path, f);
    if (size < 65536) return -1;
    uint64_t hash = (uint64_t)size;
    for (int64_t off : {(int64_t)0, size - 65536}) {
        auto block = read_at(f, off, 65536);
        if (block.size() != 65536) return -1;
        for (size_t i = 0; i < block.size(); i += 8) {
            uint64_t word = 0;
            for (int b = 7; b >= 0; b--) word = word << 8 | block[i + b];
            hash += word;
        }
    }
    char hex[17];
    std::snprintf(hex, sizeof hex, "%016llx", (unsigned long long)hash);
    result = hex;
    return 0;
}

SP_EXPORT const char* spmhash_result() { return sp::ret(result); }
