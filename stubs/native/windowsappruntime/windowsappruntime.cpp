// Plain stand-in for the Windows App Runtime (Microsoft.WindowsAppRuntime.dll), which exists only
// on Windows. The app's module initializer calls this one export before any other code of the
// assembly runs; here there is nothing to load, so it reports success.
#include "sp_export.h"

SP_EXPORT int WindowsAppRuntime_EnsureIsLoaded() { return 0; }
