/* Stand-in for the kernel32.dll functions that ServerConsole.exe calls, for Mono on Linux. The
   stand-in package maps kernel32.dll to this library in ServerConsole.exe.config. It runs inside
   the mono executable and calls Mono's embedding API, which that executable exports. */
#include <stdint.h>
#include <sys/stat.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/object.h>

/* The launcher passes \\?\ paths with backslashes as separators. Free the result with mono_free. */
static char *unix_path(const mono_unichar2 *w) {
    int n = 0;
    while (w[n]) n++;
    if (n >= 4 && w[0] == '\\' && w[1] == '\\' && w[2] == '?' && w[3] == '\\') { w += 4; n -= 4; }
    char *path = mono_string_to_utf8(mono_string_new_utf16(mono_domain_get(), w, n));
    for (char *c = path; *c; c++) if (*c == '\\') *c = '/';
    return path;
}

uint32_t GetFileAttributesW(const mono_unichar2 *w) {
    struct stat st;
    char *path = unix_path(w);
    /* lstat, so a symbolic link reports as the reparse point that it would be on Windows. */
    int failed = lstat(path, &st);
    mono_free(path);
    if (failed) return 0xFFFFFFFF;
    return S_ISLNK(st.st_mode) ? 0x400 : S_ISDIR(st.st_mode) ? 0x10 : 0x80;
}

static MonoObject *invoke(MonoClass *klass, const char *name, int argc, void *self, void **args) {
    MonoObject *exception = NULL;
    MonoObject *result = mono_runtime_invoke(mono_class_get_method_from_name(klass, name, argc), self, args, &exception);
    return exception ? NULL : result;
}

/* Mono's FileStream takes only handles that Mono opened, so File.Open opens the file and its
   handle is handed on; the stream's SafeHandle is marked invalid so only the caller's closes it. */
intptr_t CreateFileW(const mono_unichar2 *w, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template) {
    MonoImage *corlib = mono_get_corlib();
    MonoClass *safe = mono_class_from_name(corlib, "System.Runtime.InteropServices", "SafeHandle");
    int mode = 3 /* FileMode.Open */, read = 1 /* FileAccess.Read */, sharing = share;
    char *path = unix_path(w);
    void *args[] = { mono_string_new(mono_domain_get(), path), &mode, &read, &sharing };
    mono_free(path);
    MonoObject *stream = invoke(mono_class_from_name(corlib, "System.IO", "File"), "Open", 4, NULL, args);
    if (!stream) return -1;
    MonoObject *handle = invoke(mono_object_get_class(stream), "get_SafeFileHandle", 0, stream, NULL);
    intptr_t result = *(intptr_t *)mono_object_unbox(invoke(safe, "DangerousGetHandle", 0, handle, NULL));
    invoke(safe, "SetHandleAsInvalid", 0, handle, NULL);
    return result;
}

