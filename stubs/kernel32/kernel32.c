/*
 * Stand-in for Windows' kernel32.dll under Mono: exports only the three calls that
 * EnterpriseHelper makes (GetPrivateProfileStringW, AllocConsole, GetStdHandle).
 * Built next to EnterpriseHelper.exe by the build; App.config's dllmap sends kernel32.dll here.
 */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <stdint.h>

/* Mono's embedding API, exported by the mono binary that loads this library. */
extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_property_from_name(void *klass, const char *name);
extern void *mono_property_get_value(void *prop, void *obj, void **params, void **exc);
extern void *mono_object_unbox(void *obj);

/* UTF-16 to UTF-8 (characters of the Basic Multilingual Plane). */
static void to_utf8(const uint16_t *in, char *out, size_t size) {
	size_t n = 0;
	for(; in && *in && n + 4 < size; in++) {
		uint16_t c = *in;
		if(c < 0x80) {
			out[n++] = (char)c;
		} else if(c < 0x800) {
			out[n++] = (char)(0xC0 | (c >> 6));
			out[n++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[n++] = (char)(0xE0 | (c >> 12));
			out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[n] = 0;
}

/* UTF-8 to UTF-16, at most size-1 characters and a terminating NUL; returns the count. */
static uint32_t to_utf16(const char *in, uint16_t *out, uint32_t size) {
	const unsigned char *s = (const unsigned char *)in;
	uint32_t n = 0;
	if(size == 0) {
		return 0;
	}
	while(*s && n + 1 < size) {
		if(*s < 0x80) {
			out[n++] = *s++;
		} else if((*s & 0xE0) == 0xC0 && s[1]) {
			out[n++] = (uint16_t)(((s[0] & 0x1F) << 6) | (s[1] & 0x3F));
			s += 2;
		} else if((*s & 0xF0) == 0xE0 && s[1] && s[2]) {
			out[n++] = (uint16_t)(((s[0] & 0x0F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F));
			s += 3;
		} else {
			s++;
		}
	}
	out[n] = 0;
	return n;
}

static char *trim(char *s) {
	char *end = s + strlen(s);
	while(isspace((unsigned char)*s)) {
		s++;
	}
	while(end > s && isspace((unsigned char)end[-1])) {
		*--end = 0;
	}
	return s;
}

uint32_t GetPrivateProfileStringW(const uint16_t *appName, const uint16_t *keyName,
		const uint16_t *defaultValue, uint16_t *returned, uint32_t size, const uint16_t *fileName) {
	char section[256], key[256], value[1024], path[4096], line[1024];
	int inSection = 0;
	FILE *file;
	to_utf8(appName, section, sizeof section);
	to_utf8(keyName, key, sizeof key);
	to_utf8(defaultValue, value, sizeof value);
	to_utf8(fileName, path, sizeof path);
	file = fopen(path, "r");
	while(file && fgets(line, sizeof line, file)) {
		char *text = trim(line), *equals;
		if(*text == '[') {
			char *close = strchr(text, ']');
			if(close) {
				*close = 0;
				inSection = strcasecmp(trim(text + 1), section) == 0;
			}
		} else if(inSection && (equals = strchr(text, '=')) != NULL) {
			*equals = 0;
			if(strcasecmp(trim(text), key) == 0) {
				snprintf(value, sizeof value, "%s", trim(equals + 1));
				break;
			}
		}
	}
	if(file) {
		fclose(file);
	}
	return to_utf16(trim(value), returned, size);
}

/* The terminal that started the program serves as its console. */
int AllocConsole(void) {
	return 1;
}

/* Returns the handle that Mono's runtime itself uses for that standard stream. */
void *GetStdHandle(int stdHandle) {
	const char *name = stdHandle == -10 ? "ConsoleInput" : stdHandle == -12 ? "ConsoleError" : "ConsoleOutput";
	void *klass = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
	void *property = mono_class_get_property_from_name(klass, name);
	return *(void **)mono_object_unbox(mono_property_get_value(property, NULL, NULL, NULL));
}
