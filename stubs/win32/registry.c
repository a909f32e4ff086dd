/*
 * Stand-in for the advapi32.dll registry functions that RenreRen's RegistryUtility imports.
 * Windows' registry is not here; the calls are answered from the registry that
 * Microsoft.Win32.Registry uses under Mono, so both see the same keys: one folder per key
 * (names lower-cased), its values in values.xml. HKEY_LOCAL_MACHINE lives under
 * $MONO_REGISTRY_PATH (by default /etc/mono/registry)/LocalMachine, HKEY_CURRENT_USER under
 * $HOME/.mono/registry/CurrentUser. The WOW64 view flags are ignored: there is one view.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define REG_SZ 1
#define MAX_KEYS 64

static char *open_keys[MAX_KEYS];

static const char *hive_path(uintptr_t hive, char *buf, size_t size)
{
	const char *root = getenv("MONO_REGISTRY_PATH");
	if (hive == 0x80000002u)
		snprintf(buf, size, "%s/LocalMachine", root ? root : "/etc/mono/registry");
	else if (hive == 0x80000001u)
		snprintf(buf, size, "%s/.mono/registry/CurrentUser", getenv("HOME") ? getenv("HOME") : ".");
	else if (hive > 0 && hive <= MAX_KEYS && open_keys[hive - 1])
		snprintf(buf, size, "%s", open_keys[hive - 1]);
	else
		return NULL;
	return buf;
}

/* Sorted sub-folder names of a key; returns how many, fills names when given. */
static int list_subkeys(const char *path, char ***names)
{
	DIR *dir = opendir(path);
	struct dirent *entry;
	int count = 0;
	if (!dir)
		return 0;
	while ((entry = readdir(dir))) {
		char full[4096];
		struct stat st;
		if (entry->d_name[0] == '.')
			continue;
		snprintf(full, sizeof full, "%s/%s", path, entry->d_name);
		if (stat(full, &st) != 0 || !S_ISDIR(st.st_mode))
			continue;
		if (names) {
			*names = realloc(*names, sizeof(char *) * (count + 1));
			(*names)[count] = strdup(entry->d_name);
		}
		count++;
	}
	closedir(dir);
	if (names)
		qsort(*names, count, sizeof(char *), (int (*)(const void *, const void *))strcmp);
	return count;
}

static char *read_values(const char *key_path)
{
	char path[4096];
	FILE *f;
	long size;
	char *text;
	snprintf(path, sizeof path, "%s/values.xml", key_path);
	if (!(f = fopen(path, "rb")))
		return NULL;
	fseek(f, 0, SEEK_END);
	size = ftell(f);
	fseek(f, 0, SEEK_SET);
	text = calloc(1, size + 1);
	if (fread(text, 1, size, f) != (size_t)size)
		text[0] = 0;
	fclose(f);
	return text;
}

/* Undoes the XML escaping of values.xml in place. */
static void unescape(char *s)
{
	static const char *from[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" };
	static const char to[] = { '&', '<', '>', '"', '\'' };
	char *out = s;
	while (*s) {
		int i, done = 0;
		for (i = 0; i < 5 && !done; i++)
			if (!strncmp(s, from[i], strlen(from[i]))) {
				*out++ = to[i];
				s += strlen(from[i]);
				done = 1;
			}
		if (!done)
			*out++ = *s++;
	}
	*out = 0;
}

int RegOpenKeyEx(uintptr_t hKey, const char *lpSubKey, uint32_t ulOptions, int samDesired, int *phkResult)
{
	char base[4096], path[4096];
	struct stat st;
	size_t i, n;
	int slot;
	(void)ulOptions;
	(void)samDesired;
	*phkResult = 0;
	if (!hive_path(hKey, base, sizeof base))
		return ERROR_INVALID_HANDLE;
	n = (size_t)snprintf(path, sizeof path, "%s/%s", base, lpSubKey ? lpSubKey : "");
	for (i = strlen(base) + 1; i < n && i < sizeof path; i++)
		path[i] = path[i] == '\\' ? '/' : (char)tolower((unsigned char)path[i]);
	while (n > 1 && path[n - 1] == '/')
		path[--n] = 0;
	if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
		return ERROR_FILE_NOT_FOUND;
	for (slot = 0; slot < MAX_KEYS && open_keys[slot]; slot++)
		;
	if (slot == MAX_KEYS)
		return ERROR_NO_MORE_ITEMS;
	open_keys[slot] = strdup(path);
	*phkResult = slot + 1;
	return ERROR_SUCCESS;
}

int RegCloseKey(int hKey)
{
	if (hKey <= 0 || hKey > MAX_KEYS || !open_keys[hKey - 1])
		return ERROR_INVALID_HANDLE;
	free(open_keys[hKey - 1]);
	open_keys[hKey - 1] = NULL;
	return ERROR_SUCCESS;
}

/* ANSI call: the name and the data are UTF-8 here. */
int RegQueryValueEx(int hKey, const char *lpValueName, int lpReserved, uint32_t *lpType, char *lpData, uint32_t *lpcbData)
{
	char path[4096], *text, *p, *result = NULL;
	size_t len;
	(void)lpReserved;
	if (!hive_path((uintptr_t)hKey, path, sizeof path) || hKey <= 0)
		return ERROR_INVALID_HANDLE;
	if (!(text = read_values(path)))
		return ERROR_FILE_NOT_FOUND;
	for (p = strstr(text, "<value name=\""); p && !result; p = strstr(p, "<value name=\"")) {
		char *name = p + 13, *end = strchr(name, '"'), *data;
		if (!end)
			break;
		*end = 0;
		unescape(name);
		data = strchr(end + 1, '>');
		p = end + 1;
		if (data && strcasecmp(name, lpValueName ? lpValueName : "") == 0) {
			char *close = strstr(++data, "</value>");
			if (close)
				*close = 0;
			unescape(data);
			result = data;
		}
	}
	if (!result) {
		free(text);
		return ERROR_FILE_NOT_FOUND;
	}
	len = strlen(result) + 1;
	if (lpType)
		*lpType = REG_SZ;
	if (lpData && *lpcbData >= len)
		memcpy(lpData, result, len);
	else if (lpData) {
		*lpcbData = (uint32_t)len;
		free(text);
		return ERROR_MORE_DATA;
	}
	*lpcbData = (uint32_t)len;
	free(text);
	return ERROR_SUCCESS;
}

int RegQueryInfoKey(int hKey, void *lpClass, void *lpcbClass, void *lpReserved, uint32_t *lpcSubKeys,
	void *lpcbMaxSubKeyLen, void *lpcbMaxClassLen, uint32_t *lpcValues, void *lpcbMaxValueNameLen,
	void *lpcbMaxValueLen, void *lpcbSecurityDescriptor, void *lpftLastWriteTime)
{
	char path[4096], *text, *p;
	uint32_t values = 0;
	(void)lpClass; (void)lpcbClass; (void)lpReserved; (void)lpcbMaxSubKeyLen; (void)lpcbMaxClassLen;
	(void)lpcbMaxValueNameLen; (void)lpcbMaxValueLen; (void)lpcbSecurityDescriptor; (void)lpftLastWriteTime;
	if (hKey <= 0 || !hive_path((uintptr_t)hKey, path, sizeof path))
		return ERROR_INVALID_HANDLE;
	if ((text = read_values(path))) {
		for (p = strstr(text, "<value "); p; p = strstr(p + 1, "<value "))
			values++;
		free(text);
	}
	*lpcSubKeys = (uint32_t)list_subkeys(path, NULL);
	*lpcValues = values;
	return ERROR_SUCCESS;
}

/* Unicode call: the name buffer holds UTF-16 characters; lpcbName counts characters. */
int RegEnumKeyEx(int hKey, uint32_t index, uint16_t *lpName, uint32_t *lpcbName, void *lpReserved,
	void *lpClass, void *lpcbClass, int64_t *lpftLastWriteTime)
{
	char path[4096], **names = NULL;
	int count, i, result = ERROR_NO_MORE_ITEMS;
	(void)lpReserved; (void)lpClass; (void)lpcbClass;
	if (hKey <= 0 || !hive_path((uintptr_t)hKey, path, sizeof path))
		return ERROR_INVALID_HANDLE;
	count = list_subkeys(path, &names);
	if ((int)index < count) {
		const unsigned char *s = (const unsigned char *)names[index];
		uint32_t n = 0;
		while (*s && n + 1 < *lpcbName) {
			uint32_t c = *s++;
			if (c >= 0xC0 && c < 0xE0 && *s)
				c = ((c & 0x1F) << 6) | (*s++ & 0x3F);
			else if (c >= 0xE0 && s[0] && s[1]) {
				c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F);
				s += 2;
			}
			lpName[n++] = (uint16_t)c;
		}
		lpName[n] = 0;
		*lpcbName = n;
		if (lpftLastWriteTime)
			*lpftLastWriteTime = 0;
		result = *s ? ERROR_MORE_DATA : ERROR_SUCCESS;
	}
	for (i = 0; i < count; i++)
		free(names[i]);
	free(names);
	return result;
}
