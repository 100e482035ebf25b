// Shared by the stand-in libraries: strings handed back to the C#. The C# copies a returned
// string at once and never frees it, so each thread keeps its own last returned string.
#pragma once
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
}  // namespace sp
