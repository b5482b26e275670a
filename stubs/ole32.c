/* Stand-in for the Windows shell link object that ole32.dll's CoCreateInstance hands out for
   CLSID 00021401-0000-0000-C000-000000000046. Mono's COM interop calls CoCreateInstance, then
   QueryInterface, AddRef and Release through the object's vtables. The object gives IShellLinkW
   and IPersistFile: Save writes what was set into the .lnk file as UTF-8 "key=value" lines, Load
   reads them back and GetPath gives the path. Slots no caller uses answer E_NOTIMPL. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID CLSID_ShellLink = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersist = { 0x0000010C, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

enum { PATH, ARGUMENTS, WORKDIR, DESCRIPTION, ICON, FIELDS };
static const char *const keys[FIELDS] = { "path", "arguments", "workdir", "description", "icon" };

typedef struct ShellLink {
    void *const *link_vtbl;    /* IShellLinkW, also IUnknown */
    void *const *persist_vtbl; /* IPersistFile */
    uint32_t refs;
    char *fields[FIELDS];      /* UTF-8 */
    int icon_index, show;
} ShellLink;

static ShellLink *from_persist(void *self) { return (ShellLink *)((char *)self - offsetof(ShellLink, persist_vtbl)); }

/* UTF-16 from the caller to a new UTF-8 string. */
static char *to_utf8(const uint16_t *text) {
    size_t n = 0;
    while (text[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* UTF-8 into a caller's UTF-16 buffer of count units, cut to fit and always terminated. */
static void to_utf16(const char *text, uint16_t *out, int count) {
    const unsigned char *s = (const unsigned char *)(text ? text : "");
    int n = 0;
    while (*s && n < count - 1) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > count - 1) break;
            out[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            out[n++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else out[n++] = (uint16_t)c;
    }
    if (count > 0) out[n] = 0;
}

static HRESULT set_field(ShellLink *link, int field, const uint16_t *text) {
    char *value = text ? to_utf8(text) : strdup("");
    if (!value) return E_OUTOFMEMORY;
    free(link->fields[field]);
    link->fields[field] = value;
    return S_OK;
}

static HRESULT query_interface(ShellLink *link, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))) *out = &link->link_vtbl;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)) || !memcmp(iid, &IID_IPersist, sizeof(GUID))) *out = &link->persist_vtbl;
    else { *out = NULL; return E_NOINTERFACE; }
    link->refs++;
    return S_OK;
}

static uint32_t release(ShellLink *link) {
    uint32_t refs = --link->refs;
    if (refs == 0) {
        for (int i = 0; i < FIELDS; i++) free(link->fields[i]);
        free(link);
    }
    return refs;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static HRESULT link_query_interface(ShellLink *self, const GUID *iid, void **out) { return query_interface(self, iid, out); }
static uint32_t link_add_ref(ShellLink *self) { return ++self->refs; }
static uint32_t link_release(ShellLink *self) { return release(self); }
static HRESULT get_path(ShellLink *self, uint16_t *path, int count, void *data, uint32_t flags) {
    (void)data; (void)flags;
    if (!path) return E_POINTER;
    to_utf16(self->fields[PATH], path, count);
    return S_OK;
}
static HRESULT set_description(ShellLink *self, const uint16_t *text) { return set_field(self, DESCRIPTION, text); }
static HRESULT set_working_directory(ShellLink *self, const uint16_t *path) { return set_field(self, WORKDIR, path); }
static HRESULT set_arguments(ShellLink *self, const uint16_t *args) { return set_field(self, ARGUMENTS, args); }
static HRESULT set_show_cmd(ShellLink *self, int command) { self->show = command; return S_OK; }
static HRESULT set_icon_location(ShellLink *self, const uint16_t *path, int index) { self->icon_index = index; return set_field(self, ICON, path); }
static HRESULT set_path(ShellLink *self, const uint16_t *path) { return set_field(self, PATH, path); }

/* IUnknown's three, then IShellLinkW in its own order: GetPath, GetIDList, SetIDList,
   GetDescription, SetDescription, GetWorkingDirectory, SetWorkingDirectory, GetArguments,
   SetArguments, GetHotkey, SetHotkey, GetShowCmd, SetShowCmd, GetIconLocation, SetIconLocation,
   SetRelativePath, Resolve, SetPath. */
static void *const link_vtbl[] = {
    (void *)link_query_interface, (void *)link_add_ref, (void *)link_release,
    (void *)get_path, (void *)not_implemented, (void *)not_implemented,
    (void *)not_implemented, (void *)set_description,
    (void *)not_implemented, (void *)set_working_directory,
    (void *)not_implemented, (void *)set_arguments,
    (void *)not_implemented, (void *)not_implemented,
    (void *)not_implemented, (void *)set_show_cmd,
    (void *)not_implemented, (void *)set_icon_location,
    (void *)not_implemented, (void *)not_implemented, (void *)set_path,
};

static HRESULT persist_query_interface(void *self, const GUID *iid, void **out) { return query_interface(from_persist(self), iid, out); }
static uint32_t persist_add_ref(void *self) { return ++from_persist(self)->refs; }
static uint32_t persist_release(void *self) { return release(from_persist(self)); }

static HRESULT load(void *self, const uint16_t *name, uint32_t mode) {
    ShellLink *link = from_persist(self);
    (void)mode;
    char *path = name ? to_utf8(name) : NULL;
    FILE *file = path ? fopen(path, "rb") : NULL;
    free(path);
    if (!file) return E_FAIL;
    char *fields[FIELDS] = { 0 };
    int icon_index = 0, show = 1;
    HRESULT result = S_OK;
    char line[65536];
    while (result == S_OK && fgets(line, sizeof line, file)) {
        size_t length = strcspn(line, "\r\n");
        line[length] = 0;
        char *value = strchr(line, '=');
        int field = FIELDS;
        if (value) {
            *value++ = 0;
            for (field = 0; field < FIELDS && strcmp(line, keys[field]); field++) ;
        }
        if (value && !strcmp(line, "iconindex")) icon_index = atoi(value);
        else if (value && !strcmp(line, "show")) show = atoi(value);
        else if (field == FIELDS) result = E_FAIL; /* not a link that this stand-in wrote */
        else { free(fields[field]); if (!(fields[field] = strdup(value))) result = E_OUTOFMEMORY; }
    }
    fclose(file);
    for (int i = 0; i < FIELDS; i++) {
        if (result == S_OK) { free(link->fields[i]); link->fields[i] = fields[i]; }
        else free(fields[i]);
    }
    if (result == S_OK) { link->icon_index = icon_index; link->show = show; }
    return result;
}

static HRESULT save(void *self, const uint16_t *name, int remember) {
    ShellLink *link = from_persist(self);
    (void)remember;
    if (!name) return E_POINTER;
    char *path = to_utf8(name);
    FILE *file = path ? fopen(path, "wb") : NULL;
    free(path);
    if (!file) return E_FAIL;
    for (int i = 0; i < FIELDS; i++) fprintf(file, "%s=%s\n", keys[i], link->fields[i] ? link->fields[i] : "");
    fprintf(file, "iconindex=%d\nshow=%d\n", link->icon_index, link->show);
    return fclose(file) == 0 ? S_OK : E_FAIL;
}

/* IUnknown's three, then GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *const persist_vtbl[] = {
    (void *)persist_query_interface, (void *)persist_add_ref, (void *)persist_release,
    (void *)not_implemented, (void *)not_implemented, (void *)load, (void *)save,
    (void *)not_implemented, (void *)not_implemented,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    ShellLink *link = calloc(1, sizeof *link);
    if (!link) return E_OUTOFMEMORY;
    link->link_vtbl = link_vtbl;
    link->persist_vtbl = persist_vtbl;
    link->refs = 1;
    link->show = 1;
    HRESULT result = query_interface(link, iid, out);
    release(link);
    return result;
}
