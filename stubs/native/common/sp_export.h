// Shared by every stand-in library: the export macro. Everything else stays hidden.
#pragma once

#if defined(_WIN32)
#define SP_EXPORT extern "C" __declspec(dllexport)
#else
#define SP_EXPORT extern "C" __attribute__((visibility("default")))
#endif
