// Shared by the stand-in libraries: strings handed back to the C#. The C# copies a returned
// string at once and never frees it, so each thread keeps its own last returned string.
#pragma once
#include <cctype>
#include <cstdlib>
#include <cstring>
#include <string>

namespace sp {
inline const char* ret(std::string s) {
    static thread_local std::string last;
    last = std::move(s);
    return last.c_str();
}

// A malloc'd copy for a table to hand to another library, which gives it back to the table's own
// free function (so it is freed where it was allocated).
inline char* dup(const std::string& s) {
    char* p = static_cast<char*>(std::malloc(s.size() + 1));
    std::memcpy(p, s.c_str(), s.size() + 1);
    return p;
}

// A URL path with its %XX escapes decoded (the settings' Path is Uri.AbsolutePath, escaped).
inline std::string percent_decode(const std::string& s) {
    std::string out;
    for (size_t i = 0; i < s.size(); ++i) {
        if (s[i] == '%' && i + 2 < s.size() && std::isxdigit((unsigned char)s[i + 1]) && std::isxdigit((unsigned char)s[i + 2])) {
            out += (char)std::strtol(s.substr(i + 1, 2).c_str(), nullptr, 16);
            i += 2;
        } else out += s[i];
    }
    return out;
}
}  // namespace sp
