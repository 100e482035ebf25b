// Shared by the stand-in libraries: strings handed back to the C#. The C# copies a returned
// string at once and never frees it, so each thread keeps its own last returned string.
#pragma once
#include <string>

namespace sp {
inline const char* ret(std::string s) {
    static thread_local std::string last;
    last = std::move(s);
    return last.c_str();
}
}  // namespace sp
