/*
 * Stand-in for the Windows kernel32 on Mono/Linux (there is no kernel32 there).
 * Built to bin/libkernel32stub.so; bin/JetBrains.Platform.Util.dll.config maps "kernel32.dll" to it.
 * Holds only the functions the platform's file layer (FileSystemPath, FileSystemDefinition, in 027)
 * calls through 041's Kernel32Dll declarations, with their Windows results: UTF-16 paths,
 * Windows file attributes, FILETIME, WIN32_FIND_DATAW / WIN32_FILE_ATTRIBUTE_DATA as 041 lays them
 * out, and Win32 error codes. Mono keeps errno after a SetLastError=true call as the last Win32
 * error (Marshal.GetLastWin32Error), so a failing function leaves the Win32 code in errno.
 * The host's path handling is stood in for minimally: the long-path prefix \\?\ is dropped,
 * nothing else of a path is changed. Wildcards of FindFirstFileW are matched without case, as
 * Windows does; *.* matches every name.
 * CreateFileW opens through Mono's own file layer (System.IO.MonoIO.Open, through the embedding
 * API), because Mono's FileStream takes only handles that layer made. It opens with every
 * sharing allowed: Mono's FileStream does not own a handle it is given, so the handle stays open
 * after the stream is disposed until it is collected, and the requested sharing would refuse
 * later opens of the file that Windows allows.
 * Unnamed events (CreateEvent, SetEvent, ResetEvent, WaitForSingleObject, CloseHandle), as 027's
 * NativeEvent calls them for the shell's read/write lock, are a mutex, a condition and a flag;
 * CloseHandle closes only handles of such events.
 * GetCurrentThreadId is the OS thread id (gettid), which 027's WindowsHook hands to SetWindowsHookExW; OutputDebugStringW
 * (the debug output that the platform's log writes to with /<product>.Internal) writes to standard error, as there is
 * no debugger's output to write to.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;

typedef struct { DWORD low, high; } FILETIME;

typedef struct
{
  DWORD attributes;
  FILETIME creation, lastAccess, lastWrite;
  DWORD sizeHigh, sizeLow;
} WIN32_FILE_ATTRIBUTE_DATA;

typedef struct
{
  DWORD attributes;
  FILETIME creation, lastAccess, lastWrite;
  DWORD sizeHigh, sizeLow, reserved0, reserved1;
  WCHAR fileName[260];
  WCHAR alternateFileName[14];
} WIN32_FIND_DATAW;

#define FILE_ATTRIBUTE_READONLY 0x1
#define FILE_ATTRIBUTE_HIDDEN 0x2
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu
#define INVALID_HANDLE_VALUE ((void *) (intptr_t) -1)

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NO_MORE_FILES 18
#define ERROR_GEN_FAILURE 31
#define ERROR_SHARING_VIOLATION 32
#define ERROR_DISK_FULL 112
#define ERROR_FILE_EXISTS 80
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206

/* 100-ns intervals between 1601-01-01 and 1970-01-01 */
#define EPOCH_DIFFERENCE 116444736000000000LL

static BOOL fail(DWORD code)
{
  errno = (int) code;
  return 0;
}

/* UTF-16 text to a UTF-8 string (malloc'ed). */
static char *utf8_of(const WCHAR *s)
{
  size_t n = 0, i, o = 0;
  char *utf8;
  while (s[n])
    n++;
  utf8 = malloc(n * 3 + 1);
  if (utf8 == NULL)
    return NULL;
  for (i = 0; i < n; i++)
  {
    uint32_t c = s[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
    if (c < 0x80)
      utf8[o++] = (char) c;
    else if (c < 0x800)
    {
      utf8[o++] = (char) (0xC0 | c >> 6);
      utf8[o++] = (char) (0x80 | (c & 0x3F));
    }
    else if (c < 0x10000)
    {
      utf8[o++] = (char) (0xE0 | c >> 12);
      utf8[o++] = (char) (0x80 | (c >> 6 & 0x3F));
      utf8[o++] = (char) (0x80 | (c & 0x3F));
    }
    else
    {
      utf8[o++] = (char) (0xF0 | c >> 18);
      utf8[o++] = (char) (0x80 | (c >> 12 & 0x3F));
      utf8[o++] = (char) (0x80 | (c >> 6 & 0x3F));
      utf8[o++] = (char) (0x80 | (c & 0x3F));
    }
  }
  utf8[o] = 0;
  return utf8;
}

/* UTF-16 path to a UTF-8 string (malloc'ed), without the \\?\ prefix. */
static char *to_utf8(const WCHAR *s)
{
  static const WCHAR prefix[] = { '\\', '\\', '?', '\\' };
  if (s == NULL)
    return NULL;
  if (memcmp(s, prefix, sizeof prefix) == 0 && s[0] && s[1] && s[2] && s[3])
    s += 4;
  return utf8_of(s);
}

/* UTF-8 name into a UTF-16 buffer of `size` characters, null-terminated (cut if longer). */
static void to_utf16(const char *s, WCHAR *buffer, size_t size)
{
  const unsigned char *p = (const unsigned char *) s;
  size_t o = 0;
  while (*p && o + 1 < size)
  {
    uint32_t c = *p++;
    if (c >= 0xF0 && p[0] && p[1] && p[2])
    {
      c = (c & 0x07) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F);
      p += 3;
    }
    else if (c >= 0xE0 && p[0] && p[1])
    {
      c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F);
      p += 2;
    }
    else if (c >= 0xC0 && p[0])
      c = (c & 0x1F) << 6 | (*p++ & 0x3F);
    if (c >= 0x10000)
    {
      if (o + 2 >= size)
        break;
      c -= 0x10000;
      buffer[o++] = (WCHAR) (0xD800 + (c >> 10));
      c = 0xDC00 + (c & 0x3FF);
    }
    buffer[o++] = (WCHAR) c;
  }
  buffer[o] = 0;
}

/* A missing entry is ERROR_FILE_NOT_FOUND where its folder exists, else ERROR_PATH_NOT_FOUND. */
static DWORD error_of(int err, const char *path)
{
  switch (err)
  {
    case ENOENT:
    {
      struct stat st;
      char *parent = strdup(path);
      char *slash = parent ? strrchr(parent, '/') : NULL;
      int found;
      if (slash == NULL)
        found = 1;
      else
      {
        if (slash == parent)
          slash++;
        *slash = 0;
        found = stat(parent, &st) == 0 && S_ISDIR(st.st_mode);
      }
      free(parent);
      return found ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
    }
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: case EISDIR: return ERROR_ACCESS_DENIED;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case ENOSPC: return ERROR_DISK_FULL;
    case EBUSY: return ERROR_SHARING_VIOLATION;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_GEN_FAILURE;
  }
}

static BOOL fail_errno(const char *path)
{
  return fail(error_of(errno, path));
}

static FILETIME filetime(struct timespec t)
{
  int64_t ticks = (int64_t) t.tv_sec * 10000000 + t.tv_nsec / 100 + EPOCH_DIFFERENCE;
  FILETIME r = { (DWORD) ticks, (DWORD) ((uint64_t) ticks >> 32) };
  return r;
}

/* Attributes as Windows shows them: a link is a reparse point with the kind of its target;
   a name starting with a dot is hidden; no write permission for the owner is read-only. */
static int stat_entry(const char *path, struct stat *st, DWORD *attributes)
{
  const char *name = strrchr(path, '/');
  DWORD attrs = 0;
  if (lstat(path, st) != 0)
    return -1;
  if (S_ISLNK(st->st_mode))
  {
    attrs |= FILE_ATTRIBUTE_REPARSE_POINT;
    stat(path, st);
  }
  name = name ? name + 1 : path;
  if (S_ISDIR(st->st_mode))
    attrs |= FILE_ATTRIBUTE_DIRECTORY;
  if (!(st->st_mode & S_IWUSR))
    attrs |= FILE_ATTRIBUTE_READONLY;
  if (name[0] == '.' && strcmp(name, ".") != 0 && strcmp(name, "..") != 0)
    attrs |= FILE_ATTRIBUTE_HIDDEN;
  *attributes = attrs ? attrs : FILE_ATTRIBUTE_NORMAL;
  return 0;
}

/* Linux keeps no creation time in stat: the earlier of the access and write times stands for it. */
static void fill_times(const struct stat *st, FILETIME *creation, FILETIME *lastAccess, FILETIME *lastWrite,
  DWORD *sizeHigh, DWORD *sizeLow)
{
  int accessFirst = st->st_atim.tv_sec < st->st_mtim.tv_sec;
  uint64_t size = S_ISDIR(st->st_mode) ? 0 : (uint64_t) st->st_size;
  *creation = filetime(accessFirst ? st->st_atim : st->st_mtim);
  *lastAccess = filetime(st->st_atim);
  *lastWrite = filetime(st->st_mtim);
  *sizeHigh = (DWORD) (size >> 32);
  *sizeLow = (DWORD) size;
}

static DWORD errorMode;

DWORD SetErrorMode(DWORD mode)
{
  DWORD old = errorMode;
  errorMode = mode;
  return old;
}

DWORD GetFileAttributesW(const WCHAR *fileName)
{
  char *path = to_utf8(fileName);
  struct stat st;
  DWORD attributes = INVALID_FILE_ATTRIBUTES;
  DWORD error = 0;
  if (path == NULL)
    error = ERROR_NOT_ENOUGH_MEMORY;
  else if (stat_entry(path, &st, &attributes) != 0)
    error = error_of(errno, path);
  free(path);
  if (error)
    fail(error);
  return error ? INVALID_FILE_ATTRIBUTES : attributes;
}

BOOL GetFileAttributesExW(const WCHAR *fileName, int infoLevel, WIN32_FILE_ATTRIBUTE_DATA *data)
{
  char *path = to_utf8(fileName);
  struct stat st;
  DWORD error = 0;
  if (path == NULL)
    error = ERROR_NOT_ENOUGH_MEMORY;
  else if (stat_entry(path, &st, &data->attributes) != 0)
    error = error_of(errno, path);
  else
    fill_times(&st, &data->creation, &data->lastAccess, &data->lastWrite, &data->sizeHigh, &data->sizeLow);
  free(path);
  return error ? fail(error) : 1;
}

typedef struct
{
  DIR *dir;
  char *folder;
  char *pattern;
} FindHandle;

static int next_match(FindHandle *h, WIN32_FIND_DATAW *data)
{
  struct dirent *entry;
  while ((entry = readdir(h->dir)) != NULL)
  {
    char *path;
    struct stat st;
    int ok;
    if (fnmatch(h->pattern, entry->d_name, FNM_CASEFOLD) != 0)
      continue;
    path = malloc(strlen(h->folder) + strlen(entry->d_name) + 2);
    if (path == NULL)
      return fail(ERROR_NOT_ENOUGH_MEMORY);
    strcpy(path, h->folder);
    strcat(path, "/");
    strcat(path, entry->d_name);
    ok = stat_entry(path, &st, &data->attributes) == 0;
    free(path);
    if (!ok)
      continue; /* gone since it was listed */
    fill_times(&st, &data->creation, &data->lastAccess, &data->lastWrite, &data->sizeHigh, &data->sizeLow);
    data->reserved0 = data->reserved1 = 0;
    to_utf16(entry->d_name, data->fileName, 260);
    data->alternateFileName[0] = 0;
    return 1;
  }
  return fail(ERROR_NO_MORE_FILES);
}

BOOL FindClose(void *handle)
{
  FindHandle *h = handle;
  if (h == NULL || handle == INVALID_HANDLE_VALUE)
    return fail(6 /* ERROR_INVALID_HANDLE */);
  closedir(h->dir);
  free(h->folder);
  free(h->pattern);
  free(h);
  return 1;
}

/* fileName is a folder, a slash and a name or a wildcard pattern such as * or *.dll. */
void *FindFirstFileW(const WCHAR *fileName, WIN32_FIND_DATAW *data)
{
  char *path = to_utf8(fileName);
  char *slash;
  FindHandle *h;
  DWORD error;
  if (path == NULL)
    return fail(ERROR_NOT_ENOUGH_MEMORY), INVALID_HANDLE_VALUE;
  h = calloc(1, sizeof *h);
  slash = strrchr(path, '/');
  if (h == NULL)
  {
    free(path);
    return fail(ERROR_NOT_ENOUGH_MEMORY), INVALID_HANDLE_VALUE;
  }
  h->pattern = strdup(slash ? slash + 1 : path);
  if (slash == path)
    h->folder = strdup("/");
  else if (slash)
  {
    *slash = 0;
    h->folder = strdup(path);
  }
  else
    h->folder = strdup(".");
  if (strcmp(h->pattern, "*.*") == 0)
    h->pattern[1] = 0;
  h->dir = h->folder ? opendir(h->folder) : NULL;
  if (h->dir == NULL)
  {
    /* a folder that is missing or no folder gives ERROR_PATH_NOT_FOUND, as on Windows */
    error = errno == ENOENT || errno == ENOTDIR ? ERROR_PATH_NOT_FOUND : error_of(errno, h->folder);
    free(h->folder);
    free(h->pattern);
    free(h);
    free(path);
    return fail(error), INVALID_HANDLE_VALUE;
  }
  free(path);
  if (!next_match(h, data))
  {
    FindClose(h);
    /* nothing matches the pattern */
    return fail(ERROR_FILE_NOT_FOUND), INVALID_HANDLE_VALUE;
  }
  return h;
}

BOOL FindNextFileW(void *handle, WIN32_FIND_DATAW *data)
{
  if (handle == NULL || handle == INVALID_HANDLE_VALUE)
    return fail(6 /* ERROR_INVALID_HANDLE */);
  return next_match(handle, data);
}

BOOL CreateDirectoryW(const WCHAR *pathName, void *securityAttributes)
{
  char *path = to_utf8(pathName);
  BOOL ok;
  if (path == NULL)
    return fail(ERROR_NOT_ENOUGH_MEMORY);
  ok = mkdir(path, 0777) == 0 || fail_errno(path);
  free(path);
  return ok;
}

/* Windows refuses to delete a folder as a file with ERROR_ACCESS_DENIED (EISDIR here). */
BOOL DeleteFileW(const WCHAR *fileName)
{
  char *path = to_utf8(fileName);
  BOOL ok;
  if (path == NULL)
    return fail(ERROR_NOT_ENOUGH_MEMORY);
  ok = unlink(path) == 0 || fail_errno(path);
  free(path);
  return ok;
}

/* A link to a folder is removed as the link, as Windows removes a folder link. */
BOOL RemoveDirectoryW(const WCHAR *pathName)
{
  char *path = to_utf8(pathName);
  struct stat st;
  BOOL ok;
  if (path == NULL)
    return fail(ERROR_NOT_ENOUGH_MEMORY);
  if (lstat(path, &st) == 0 && S_ISLNK(st.st_mode))
    ok = unlink(path) == 0 || fail_errno(path);
  else
    ok = rmdir(path) == 0 || fail_errno(path);
  free(path);
  return ok;
}

/* Copies the content, the permission bits and the times; with failIfExists an existing
   destination gives ERROR_FILE_EXISTS. */
BOOL CopyFileW(const WCHAR *existingFileName, const WCHAR *newFileName, BOOL failIfExists)
{
  char *from = to_utf8(existingFileName), *to = to_utf8(newFileName);
  int in = -1, out = -1;
  struct stat st;
  DWORD error = 0;
  if (from == NULL || to == NULL)
    error = ERROR_NOT_ENOUGH_MEMORY;
  else if ((in = open(from, O_RDONLY)) < 0 || fstat(in, &st) != 0)
    error = error_of(errno, from);
  else if (S_ISDIR(st.st_mode))
    error = ERROR_ACCESS_DENIED;
  else if ((out = open(to, O_WRONLY | O_CREAT | O_TRUNC | (failIfExists ? O_EXCL : 0), st.st_mode & 0777)) < 0)
    error = errno == EEXIST ? ERROR_FILE_EXISTS : error_of(errno, to);
  else
  {
    char buffer[65536];
    ssize_t n, done, w = 0;
    while (!error && (n = read(in, buffer, sizeof buffer)) != 0)
    {
      if (n < 0)
        error = error_of(errno, from);
      for (done = 0; !error && done < n; done += w)
        if ((w = write(out, buffer + done, (size_t) (n - done))) < 0)
          error = error_of(errno, to);
    }
    if (!error)
    {
      struct timespec times[2] = { st.st_atim, st.st_mtim };
      futimens(out, times);
    }
  }
  if (in >= 0)
    close(in);
  if (out >= 0)
    close(out);
  free(from);
  free(to);
  return error ? fail(error) : 1;
}

/* Mono's embedding API, looked up in the running runtime. */
typedef void *(*GetCorlibFn)(void);
typedef void *(*ClassFromNameFn)(void *image, const char *nameSpace, const char *name);
typedef void *(*MethodDescNewFn)(const char *name, int includeNamespace);
typedef void *(*MethodDescSearchFn)(void *desc, void *klass);
typedef void (*MethodDescFreeFn)(void *desc);
typedef void *(*DomainGetFn)(void);
typedef void *(*StringNewUtf16Fn)(void *domain, const WCHAR *text, int32_t length);
typedef void *(*RuntimeInvokeFn)(void *method, void *obj, void **params, void **exc);
typedef void *(*ObjectUnboxFn)(void *obj);

static void *monoOpen;

static void *mono_function(const char *name)
{
  return dlsym(RTLD_DEFAULT, name);
}

/* System.IO.MonoIO.Open(string, FileMode, FileAccess, FileShare, FileOptions, out MonoIOError) */
static void *find_mono_open(void)
{
  GetCorlibFn getCorlib = (GetCorlibFn) mono_function("mono_get_corlib");
  ClassFromNameFn classFromName = (ClassFromNameFn) mono_function("mono_class_from_name");
  MethodDescNewFn descNew = (MethodDescNewFn) mono_function("mono_method_desc_new");
  MethodDescSearchFn descSearch = (MethodDescSearchFn) mono_function("mono_method_desc_search_in_class");
  MethodDescFreeFn descFree = (MethodDescFreeFn) mono_function("mono_method_desc_free");
  void *klass, *desc;
  if (monoOpen != NULL)
    return monoOpen;
  if (!getCorlib || !classFromName || !descNew || !descSearch || !descFree)
    return NULL;
  klass = classFromName(getCorlib(), "System.IO", "MonoIO");
  if (klass == NULL)
    return NULL;
  desc = descNew("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,"
    "System.IO.FileOptions,System.IO.MonoIOError&)", 1);
  monoOpen = descSearch(desc, klass);
  descFree(desc);
  return monoOpen;
}

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FILE_FLAG_OVERLAPPED 0x40000000u

/* The disposition (CREATE_NEW 1 .. TRUNCATE_EXISTING 5) has FileMode's values, the share mode
   FileShare's, FILE_FLAG_OVERLAPPED FileOptions.Asynchronous's, and MonoIOError is the Win32 code. */
void *CreateFileW(const WCHAR *fileName, DWORD desiredAccess, DWORD shareMode, void *securityAttributes,
  DWORD creationDisposition, DWORD flagsAndAttributes, void *templateFile)
{
  void *method = find_mono_open();
  DomainGetFn domainGet = (DomainGetFn) mono_function("mono_domain_get");
  StringNewUtf16Fn stringNew = (StringNewUtf16Fn) mono_function("mono_string_new_utf16");
  RuntimeInvokeFn invoke = (RuntimeInvokeFn) mono_function("mono_runtime_invoke");
  ObjectUnboxFn unbox = (ObjectUnboxFn) mono_function("mono_object_unbox");
  static const WCHAR prefix[] = { '\\', '\\', '?', '\\' };
  int32_t mode = (int32_t) creationDisposition, share = 7 /* FileShare.ReadWrite | FileShare.Delete */, error = 0;
  int32_t access = (desiredAccess & GENERIC_READ ? 1 : 0) | (desiredAccess & GENERIC_WRITE ? 2 : 0);
  int32_t options = (int32_t) (flagsAndAttributes & FILE_FLAG_OVERLAPPED);
  void *args[6], *exception = NULL, *result;
  int32_t length = 0;
  intptr_t handle;
  if (method == NULL || !domainGet || !stringNew || !invoke || !unbox)
    return fail(ERROR_GEN_FAILURE), INVALID_HANDLE_VALUE;
  if (memcmp(fileName, prefix, sizeof prefix) == 0 && fileName[0] && fileName[1] && fileName[2] && fileName[3])
    fileName += 4;
  while (fileName[length])
    length++;
  args[0] = stringNew(domainGet(), fileName, length);
  args[1] = &mode;
  args[2] = &access;
  args[3] = &share;
  args[4] = &options;
  args[5] = &error;
  if (access == 0)
    access = 1;
  result = invoke(method, NULL, args, &exception);
  if (exception != NULL || result == NULL)
    return fail(ERROR_GEN_FAILURE), INVALID_HANDLE_VALUE;
  handle = *(intptr_t *) unbox(result);
  if (handle == -1)
    return fail((DWORD) error), INVALID_HANDLE_VALUE;
  return (void *) handle;
}

/* Unnamed events. */

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define INFINITE 0xFFFFFFFFu
#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 258u
#define WAIT_FAILED 0xFFFFFFFFu

typedef struct Event
{
  pthread_mutex_t mutex;
  pthread_cond_t cond;
  int manualReset;
  int signaled;
  struct Event *next;
} Event;

/* The events alive, so that a handle is known to be an event before it is used. */
static Event *events;
static pthread_mutex_t eventsLock = PTHREAD_MUTEX_INITIALIZER;

static Event *find_event(void *handle)
{
  Event *e;
  pthread_mutex_lock(&eventsLock);
  for (e = events; e != NULL && e != handle; e = e->next)
    ;
  pthread_mutex_unlock(&eventsLock);
  return e;
}

void *CreateEvent(void *eventAttributes, BOOL manualReset, BOOL initialState, const char *name)
{
  Event *e;
  if (name != NULL)
    return fail(ERROR_NOT_SUPPORTED), NULL;
  e = calloc(1, sizeof(Event));
  if (e == NULL)
    return fail(ERROR_NOT_ENOUGH_MEMORY), NULL;
  pthread_mutex_init(&e->mutex, NULL);
  pthread_cond_init(&e->cond, NULL);
  e->manualReset = manualReset;
  e->signaled = initialState;
  pthread_mutex_lock(&eventsLock);
  e->next = events;
  events = e;
  pthread_mutex_unlock(&eventsLock);
  return e;
}

/* A manual-reset event releases every waiter and stays set; an auto-reset one releases one waiter. */
BOOL SetEvent(void *handle)
{
  Event *e = find_event(handle);
  if (e == NULL)
    return fail(ERROR_INVALID_HANDLE);
  pthread_mutex_lock(&e->mutex);
  e->signaled = 1;
  if (e->manualReset)
    pthread_cond_broadcast(&e->cond);
  else
    pthread_cond_signal(&e->cond);
  pthread_mutex_unlock(&e->mutex);
  return 1;
}

BOOL ResetEvent(void *handle)
{
  Event *e = find_event(handle);
  if (e == NULL)
    return fail(ERROR_INVALID_HANDLE);
  pthread_mutex_lock(&e->mutex);
  e->signaled = 0;
  pthread_mutex_unlock(&e->mutex);
  return 1;
}

/* Waits until the event is set or the milliseconds pass (INFINITE: no limit; 0: only looks);
   a wait that an auto-reset event ends resets it. */
DWORD WaitForSingleObject(void *handle, DWORD milliseconds)
{
  Event *e = find_event(handle);
  DWORD result;
  if (e == NULL)
    return fail(ERROR_INVALID_HANDLE), WAIT_FAILED;
  pthread_mutex_lock(&e->mutex);
  if (milliseconds == INFINITE)
  {
    while (!e->signaled)
      pthread_cond_wait(&e->cond, &e->mutex);
  }
  else if (!e->signaled && milliseconds > 0)
  {
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long) (milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L)
    {
      deadline.tv_sec++;
      deadline.tv_nsec -= 1000000000L;
    }
    while (!e->signaled && pthread_cond_timedwait(&e->cond, &e->mutex, &deadline) != ETIMEDOUT)
      ;
  }
  result = e->signaled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
  if (e->signaled && !e->manualReset)
    e->signaled = 0;
  pthread_mutex_unlock(&e->mutex);
  return result;
}

BOOL CloseHandle(void *handle)
{
  Event **link;
  Event *e = NULL;
  pthread_mutex_lock(&eventsLock);
  for (link = &events; *link != NULL; link = &(*link)->next)
    if (*link == handle)
    {
      e = *link;
      *link = e->next;
      break;
    }
  pthread_mutex_unlock(&eventsLock);
  if (e == NULL)
    return fail(ERROR_INVALID_HANDLE);
  pthread_cond_destroy(&e->cond);
  pthread_mutex_destroy(&e->mutex);
  free(e);
  return 1;
}

DWORD GetCurrentThreadId(void)
{
  return (DWORD) syscall(SYS_gettid);
}

void OutputDebugStringW(const WCHAR *outputString)
{
  char *text = utf8_of(outputString);
  if (text != NULL)
    fputs(text, stderr);
  free(text);
}
