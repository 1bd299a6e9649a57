/* Stand-in for the kernel32.dll functions that ServerConsole.exe calls, for Mono on Linux. The
   stand-in package maps kernel32.dll to this library in ServerConsole.exe.config. It runs inside
   the mono executable and calls Mono's embedding API, which that executable exports. */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/stat.h>
#include <unistd.h>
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

/* A job's members are the launcher's own processes: Mono hands AssignProcessToJobObject its own
   process handle, not a pid, so the members are read from /proc. */
struct job { uint32_t flags; int members; };
/* JOBOBJECT_EXTENDED_LIMIT_INFORMATION, as ChildJob lays it out. */
struct limits {
    int64_t user_time, job_time; uint32_t flags; uintptr_t min_set, max_set; uint32_t active;
    uintptr_t affinity; uint32_t priority, scheduling; uint64_t io[6];
    uintptr_t process_memory, job_memory, peak_process, peak_job;
};

/* The parent of a live process, or -1 when it is gone or a zombie. */
static int parent_of(int pid) {
    char name[32], text[512], state;
    int parent;
    snprintf(name, sizeof name, "/proc/%d/stat", pid);
    FILE *file = fopen(name, "r");
    if (!file) return -1;
    text[fread(text, 1, sizeof text - 1, file)] = 0;
    fclose(file);
    char *end = strrchr(text, ')');
    return end && sscanf(end + 1, " %c %d", &state, &parent) == 2 && state != 'Z' ? parent : -1;
}

/* Counts the launcher's live children, or with deep all its descendants, sending each the signal
   when it is not 0. */
static int under_launcher(int deep, int signal) {
    int self = getpid(), count = 0;
    DIR *proc = opendir("/proc");
    if (!proc) return 0;
    for (struct dirent *entry; (entry = readdir(proc));) {
        int pid = atoi(entry->d_name), parent = pid;
        for (int depth = 0; pid > 0 && parent > 1 && depth < 64; depth++) {
            if ((parent = parent_of(parent)) == self) { count++; if (signal) kill(pid, signal); break; }
            if (!deep) break;
        }
    }
    closedir(proc);
    return count;
}

void *CreateJobObjectW(void *security, const mono_unichar2 *name) {
    /* Orphans of the job's processes come back to the launcher, where CloseHandle finds them. */
    return prctl(PR_SET_CHILD_SUBREAPER, 1) ? NULL : calloc(1, sizeof(struct job));
}

int SetInformationJobObject(struct job *job, int kind, struct limits *limits, uint32_t size) {
    if (kind != 9 || size != sizeof(struct limits)) return 0;
    job->flags = limits->flags;
    return 1;
}

int AssignProcessToJobObject(struct job *job, void *process) {
    return (job->members = under_launcher(0, 0)) > 0;
}

int CloseHandle(struct job *job) {
    /* 0x2000 is kill-on-close. Killing is repeated until nothing is left, in case a process
       started another before it was killed. */
    if ((job->flags & 0x2000) && job->members)
        for (int pass = 0; pass < 100 && under_launcher(1, SIGKILL); pass++) usleep(10000);
    free(job);
    return 1;
}
