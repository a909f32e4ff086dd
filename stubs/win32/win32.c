/*
 * Stand-in for the user32, kernel32 and shlwapi functions that CreateCD imports (Windows DLLs,
 * which do not exist here). Only those functions, written from their callers:
 *   user32:   RegisterWindowMessage, SendMessage
 *   kernel32: GetCurrentThreadId, OpenThread, SuspendThread, ResumeThread, CloseHandle,
 *             FormatMessage, GetModuleHandle
 *   shlwapi:  SHCreateStreamOnFile (a COM IStream over a file)
 * CreateCD's App.config dllmaps those DLL names to this library. Strings arrive as UTF-16.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int32_t HRESULT;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)

/* ---- user32 ---- */

/* Registered names, in order: the id of a name is 0xC000 plus its index, as Windows gives ids
 * from 0xC000 up; the same name (case-insensitive, as on Windows) gets the same id. */
static wchar16 **names;
static int name_count;
static pthread_mutex_t names_lock = PTHREAD_MUTEX_INITIALIZER;

static int same_name(const wchar16 *a, const wchar16 *b)
{
	for (; *a && *b; a++, b++) {
		wchar16 x = (*a >= 'a' && *a <= 'z') ? *a - 32 : *a;
		wchar16 y = (*b >= 'a' && *b <= 'z') ? *b - 32 : *b;
		if (x != y)
			return 0;
	}
	return *a == *b;
}

int RegisterWindowMessage(const wchar16 *name)
{
	int i, id = 0;
	size_t len = 0;

	if (!name || !*name)
		return 0;
	pthread_mutex_lock(&names_lock);
	for (i = 0; i < name_count && !id; i++)
		if (same_name(names[i], name))
			id = 0xC000 + i;
	if (!id && name_count < 0x3FFF) {
		wchar16 **grown = realloc(names, (name_count + 1) * sizeof *names);
		while (name[len])
			len++;
		if (grown) {
			names = grown;
			names[name_count] = malloc((len + 1) * sizeof(wchar16));
			if (names[name_count]) {
				memcpy(names[name_count], name, (len + 1) * sizeof(wchar16));
				id = 0xC000 + name_count++;
			}
		}
	}
	pthread_mutex_unlock(&names_lock);
	return id;
}

/* There are no windows here, so a broadcast reaches nobody. */
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
	(void)hwnd; (void)msg; (void)wparam; (void)lparam;
	return 0;
}

/* ---- kernel32 ---- */

/* The kernel's thread id, which is what Mono's ProcessThread.Id reports on Linux. */
int GetCurrentThreadId(void)
{
	return (int)syscall(SYS_gettid);
}

/* A thread handle is the thread id itself (never 0 for a thread that exists). */
void *OpenThread(int access, int inherit, int tid)
{
	(void)access; (void)inherit;
	return (void *)(intptr_t)tid;
}

/*
 * Suspend and resume do not stop the thread. Stopping a thread of a Mono process from outside
 * the runtime can leave it holding a runtime lock (the garbage collector, the console writer),
 * and the thread that suspended it would then hang on that lock. CreateCD suspends the other
 * threads only so that no progress output interleaves with its question, so running on is safe.
 * Both return the previous suspend count, which is always 0 here.
 */
int SuspendThread(void *thread)
{
	(void)thread;
	return 0;
}

int ResumeThread(void *thread)
{
	(void)thread;
	return 0;
}

int CloseHandle(void *handle)
{
	(void)handle;
	return 1;
}

/* There are no message tables here: no text is found, so callers use their own. */
int FormatMessage(int flags, void *source, int id, int lang, wchar16 *buffer, int size, void *args)
{
	(void)flags; (void)source; (void)id; (void)lang; (void)buffer; (void)size; (void)args;
	return 0;
}

void *GetModuleHandle(const wchar16 *name)
{
	(void)name;
	return NULL;
}

/* ---- shlwapi: SHCreateStreamOnFile ---- */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
	wchar16 *pwcsName;
	uint32_t type;
	uint64_t cbSize;
	FILETIME mtime, ctime, atime;
	uint32_t grfMode, grfLocksSupported;
	GUID clsid;
	uint32_t grfStateBits, reserved;
} STATSTG;

typedef struct FileStream FileStream;
typedef struct {
	HRESULT (*QueryInterface)(FileStream *, const GUID *, void **);
	uint32_t (*AddRef)(FileStream *);
	uint32_t (*Release)(FileStream *);
	HRESULT (*Read)(FileStream *, void *, uint32_t, uint32_t *);
	HRESULT (*Write)(FileStream *, const void *, uint32_t, uint32_t *);
	HRESULT (*Seek)(FileStream *, int64_t, uint32_t, uint64_t *);
	HRESULT (*SetSize)(FileStream *, uint64_t);
	HRESULT (*CopyTo)(FileStream *, void *, uint64_t, uint64_t *, uint64_t *);
	HRESULT (*Commit)(FileStream *, uint32_t);
	HRESULT (*Revert)(FileStream *);
	HRESULT (*LockRegion)(FileStream *, uint64_t, uint64_t, uint32_t);
	HRESULT (*UnlockRegion)(FileStream *, uint64_t, uint64_t, uint32_t);
	HRESULT (*Stat)(FileStream *, STATSTG *, uint32_t);
	HRESULT (*Clone)(FileStream *, FileStream **);
} IStreamVtbl;

struct FileStream {
	const IStreamVtbl *vtbl;
	volatile uint32_t refs;
	int fd;
	uint32_t mode;
};

/* The error of the last failed call, as an HRESULT of the Win32 facility. */
static HRESULT errno_hr(void)
{
	switch (errno) {
	case ENOENT: case ENOTDIR: return (HRESULT)0x80070002; /* file not found */
	case EACCES: case EPERM: return (HRESULT)0x80070005; /* access denied */
	case EEXIST: return (HRESULT)0x80070050; /* file exists */
	default: return E_FAIL;
	}
}

static HRESULT fs_query(FileStream *s, const GUID *iid, void **out)
{
	/* IUnknown {00000000-...-C000-000000000046} and IStream {0000000C-...}: same tail. */
	static const uint8_t tail[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
	if (!out)
		return E_FAIL;
	if ((iid->d1 == 0 || iid->d1 == 0xC) && !iid->d2 && !iid->d3 && !memcmp(iid->d4, tail, 8)) {
		*out = s;
		__sync_add_and_fetch(&s->refs, 1);
		return S_OK;
	}
	*out = NULL;
	return E_NOINTERFACE;
}

static uint32_t fs_addref(FileStream *s)
{
	return __sync_add_and_fetch(&s->refs, 1);
}

static uint32_t fs_release(FileStream *s)
{
	uint32_t left = __sync_sub_and_fetch(&s->refs, 1);
	if (!left) {
		close(s->fd);
		free(s);
	}
	return left;
}

static HRESULT fs_read(FileStream *s, void *buf, uint32_t cb, uint32_t *done)
{
	uint32_t total = 0;
	while (total < cb) {
		ssize_t n = read(s->fd, (char *)buf + total, cb - total);
		if (n < 0 && errno == EINTR)
			continue;
		if (n < 0)
			return errno_hr();
		if (n == 0)
			break;
		total += (uint32_t)n;
	}
	if (done)
		*done = total;
	return S_OK;
}

static HRESULT fs_write(FileStream *s, const void *buf, uint32_t cb, uint32_t *done)
{
	uint32_t total = 0;
	while (total < cb) {
		ssize_t n = write(s->fd, (const char *)buf + total, cb - total);
		if (n < 0 && errno == EINTR)
			continue;
		if (n < 0)
			return errno_hr();
		total += (uint32_t)n;
	}
	if (done)
		*done = total;
	return S_OK;
}

static HRESULT fs_seek(FileStream *s, int64_t move, uint32_t origin, uint64_t *pos)
{
	/* STREAM_SEEK_SET, _CUR, _END are 0, 1, 2, as SEEK_SET, SEEK_CUR, SEEK_END. */
	off_t at = origin > 2 ? -1 : lseek(s->fd, (off_t)move, (int)origin);
	if (at < 0)
		return origin > 2 ? (HRESULT)0x80070057 : errno_hr();
	if (pos)
		*pos = (uint64_t)at;
	return S_OK;
}

static HRESULT fs_stat(FileStream *s, STATSTG *st, uint32_t flag)
{
	struct stat info;
	(void)flag;
	if (!st)
		return E_FAIL;
	if (fstat(s->fd, &info))
		return errno_hr();
	memset(st, 0, sizeof *st);
	st->type = 2; /* STGTY_STREAM */
	st->cbSize = (uint64_t)info.st_size;
	st->grfMode = s->mode;
	return S_OK;
}

static HRESULT fs_setsize(FileStream *s, uint64_t n) { (void)s; (void)n; return E_NOTIMPL; }
static HRESULT fs_copyto(FileStream *s, void *t, uint64_t n, uint64_t *r, uint64_t *w)
{ (void)s; (void)t; (void)n; (void)r; (void)w; return E_NOTIMPL; }
static HRESULT fs_commit(FileStream *s, uint32_t f) { (void)s; (void)f; return E_NOTIMPL; }
static HRESULT fs_revert(FileStream *s) { (void)s; return E_NOTIMPL; }
static HRESULT fs_lock(FileStream *s, uint64_t o, uint64_t n, uint32_t t)
{ (void)s; (void)o; (void)n; (void)t; return E_NOTIMPL; }
static HRESULT fs_clone(FileStream *s, FileStream **c) { (void)s; (void)c; return E_NOTIMPL; }

static const IStreamVtbl fs_vtbl = {
	fs_query, fs_addref, fs_release, fs_read, fs_write, fs_seek, fs_setsize, fs_copyto,
	fs_commit, fs_revert, fs_lock, fs_lock, fs_stat, fs_clone
};

/* UTF-16 to UTF-8; backslashes become slashes, as Windows takes either. */
static char *utf8_path(const wchar16 *w)
{
	size_t len = 0, o = 0;
	char *s;
	while (w[len])
		len++;
	s = malloc(len * 3 + 1);
	if (!s)
		return NULL;
	for (size_t i = 0; i < len; i++) {
		uint32_t c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (c == '\\')
			c = '/';
		if (c < 0x80) {
			s[o++] = (char)c;
		} else if (c < 0x800) {
			s[o++] = (char)(0xC0 | c >> 6);
			s[o++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			s[o++] = (char)(0xE0 | c >> 12);
			s[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
			s[o++] = (char)(0x80 | (c & 0x3F));
		} else {
			s[o++] = (char)(0xF0 | c >> 18);
			s[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
			s[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
			s[o++] = (char)(0x80 | (c & 0x3F));
		}
	}
	s[o] = 0;
	return s;
}

/* grfMode: the access in the low bits (STGM_READ 0, STGM_WRITE 1, STGM_READWRITE 2), STGM_CREATE
 * 0x1000 creates or truncates the file; the share flags have no meaning here. */
HRESULT SHCreateStreamOnFile(const wchar16 *file, uint32_t mode, FileStream **out)
{
	static const int access[] = { O_RDONLY, O_WRONLY, O_RDWR, O_RDONLY };
	FileStream *s;
	char *path;
	int fd;

	if (!out || !file)
		return (HRESULT)0x80070057; /* E_INVALIDARG */
	*out = NULL;
	path = utf8_path(file);
	if (!path)
		return (HRESULT)0x8007000E; /* E_OUTOFMEMORY */
	fd = open(path, access[mode & 3] | O_CLOEXEC | ((mode & 0x1000) ? O_CREAT | O_TRUNC : 0), 0666);
	free(path);
	if (fd < 0)
		return errno_hr();
	s = malloc(sizeof *s);
	if (!s) {
		close(fd);
		return (HRESULT)0x8007000E;
	}
	s->vtbl = &fs_vtbl;
	s->refs = 1;
	s->fd = fd;
	s->mode = mode;
	*out = s;
	return S_OK;
}
