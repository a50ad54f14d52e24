/* Host shim, not part of the program: LD_PRELOADed by run.sh so that Magick.NET's native library
 * (which carries and exports its own glib and cairo) is loaded with private symbol binding before
 * Mono's libgdiplus can clash with it. Its path comes from MAGICK_NATIVE_LIBRARY; Mono's later
 * load of the same file gets this copy. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>

__attribute__((constructor)) static void load_magick_private(void)
{
    const char *path = getenv("MAGICK_NATIVE_LIBRARY");
    if (path && *path && !dlopen(path, RTLD_NOW | RTLD_LOCAL | RTLD_DEEPBIND))
        fprintf(stderr, "magick_preload: %s\n", dlerror());
}
