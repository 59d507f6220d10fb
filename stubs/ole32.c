/* Stand-in for the shell's ShellLink COM class (CLSID 00021401-0000-0000-C000-000000000046),
   which this host lacks, served by ole32's CoCreateInstance: Mono looks up "ole32.dll" as
   libole32.so. The object answers IUnknown, IShellLinkW and IPersistFile, its slots in their
   declared order; the setters keep what they are given, and IPersistFile's Save writes the
   shortcut at the path it is given in a plain text form (UTF-8 lines of key=value) instead of
   the shell's binary one. Slots the launcher does not call answer E_NOTIMPL. */
#include <stdlib.h>
#include <string.h>
#include "utf16.h"

typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

/* IUnknown, ShellLink, IShellLinkW and IPersistFile all have the form XXXXXXXX-0000-0000-C000-000000000046. */
static int is_shell_guid(const GUID *guid, uint32_t data1)
{
    static const uint8_t tail[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    return guid->data1 == data1 && guid->data2 == 0 && guid->data3 == 0 && memcmp(guid->data4, tail, 8) == 0;
}

enum { TARGET, ARGUMENTS, WORKING_DIRECTORY, DESCRIPTION, ICON_LOCATION, FIELD_COUNT };
static const char *const field_names[FIELD_COUNT] = { "Target", "Arguments", "WorkingDirectory", "Description", "IconLocation" };

typedef struct
{
    void **shell_link_vtable;   /* the IShellLinkW pointer points here */
    void **persist_file_vtable; /* the IPersistFile pointer points here */
    uint32_t references;
    uint16_t *fields[FIELD_COUNT];
    int icon_index;
} ShellLink;

static ShellLink *from_shell_link(void *self) { return (ShellLink *)self; }
static ShellLink *from_persist_file(void *self) { return (ShellLink *)((void ***)self - 1); }

static HRESULT query_interface(ShellLink *link, const GUID *iid, void **result)
{
    if (result == NULL)
    {
        return E_POINTER;
    }
    if (is_shell_guid(iid, 0) || is_shell_guid(iid, 0x000214F9))
    {
        *result = &link->shell_link_vtable;
    }
    else if (is_shell_guid(iid, 0x0000010B))
    {
        *result = &link->persist_file_vtable;
    }
    else
    {
        *result = NULL;
        return E_NOINTERFACE;
    }
    link->references++;
    return S_OK;
}

static uint32_t release(ShellLink *link)
{
    uint32_t left = --link->references;
    if (left == 0)
    {
        for (int i = 0; i < FIELD_COUNT; i++)
        {
            free(link->fields[i]);
        }
        free(link);
    }
    return left;
}

static HRESULT set_field(ShellLink *link, int field, const uint16_t *value)
{
    size_t length = 0;
    while (value != NULL && value[length] != 0)
    {
        length++;
    }
    uint16_t *copy = calloc(length + 1, sizeof(uint16_t));
    if (copy == NULL)
    {
        return E_OUTOFMEMORY;
    }
    if (length > 0)
    {
        memcpy(copy, value, length * sizeof(uint16_t));
    }
    free(link->fields[field]);
    link->fields[field] = copy;
    return S_OK;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static HRESULT link_query_interface(void *self, const GUID *iid, void **result) { return query_interface(from_shell_link(self), iid, result); }
static uint32_t link_add_ref(void *self) { return ++from_shell_link(self)->references; }
static uint32_t link_release(void *self) { return release(from_shell_link(self)); }
static HRESULT set_description(void *self, const uint16_t *value) { return set_field(from_shell_link(self), DESCRIPTION, value); }
static HRESULT set_working_directory(void *self, const uint16_t *value) { return set_field(from_shell_link(self), WORKING_DIRECTORY, value); }
static HRESULT set_arguments(void *self, const uint16_t *value) { return set_field(from_shell_link(self), ARGUMENTS, value); }
static HRESULT set_path(void *self, const uint16_t *value) { return set_field(from_shell_link(self), TARGET, value); }

static HRESULT set_icon_location(void *self, const uint16_t *value, int index)
{
    from_shell_link(self)->icon_index = index;
    return set_field(from_shell_link(self), ICON_LOCATION, value);
}

static HRESULT file_query_interface(void *self, const GUID *iid, void **result) { return query_interface(from_persist_file(self), iid, result); }
static uint32_t file_add_ref(void *self) { return ++from_persist_file(self)->references; }
static uint32_t file_release(void *self) { return release(from_persist_file(self)); }

static HRESULT save(void *self, const uint16_t *fileName, int remember)
{
    ShellLink *link = from_persist_file(self);
    (void)remember;
    if (fileName == NULL)
    {
        return E_POINTER;
    }
    char path[4096];
    FILE *name = fmemopen(path, sizeof path, "w");
    if (name == NULL)
    {
        return E_FAIL;
    }
    write_utf16(name, fileName);
    fputc('\0', name);
    fclose(name);
    FILE *out = fopen(path, "w");
    if (out == NULL)
    {
        return E_FAIL;
    }
    fputs("[ShellLink]\n", out);
    for (int i = 0; i < FIELD_COUNT; i++)
    {
        fprintf(out, "%s=", field_names[i]);
        write_utf16(out, link->fields[i]);
        if (i == ICON_LOCATION)
        {
            fprintf(out, ",%d", link->icon_index);
        }
        fputc('\n', out);
    }
    return fclose(out) == 0 ? S_OK : E_FAIL;
}

/* IUnknown's three slots, then IShellLinkW's in its declared order: GetPath, GetIDList,
   SetIDList, GetDescription, SetDescription, GetWorkingDirectory, SetWorkingDirectory,
   GetArguments, SetArguments, GetHotkey, SetHotkey, GetShowCmd, SetShowCmd, GetIconLocation,
   SetIconLocation, SetRelativePath, Resolve, SetPath. */
static void *shell_link_slots[] =
{
    link_query_interface, link_add_ref, link_release,
    not_implemented, not_implemented, not_implemented, not_implemented, set_description,
    not_implemented, set_working_directory, not_implemented, set_arguments, not_implemented,
    not_implemented, not_implemented, not_implemented, not_implemented, set_icon_location,
    not_implemented, not_implemented, set_path
};

/* IUnknown's three slots, then GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *persist_file_slots[] =
{
    file_query_interface, file_add_ref, file_release,
    not_implemented, not_implemented, not_implemented, save, not_implemented, not_implemented
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **result)
{
    (void)outer;
    (void)context;
    if (result == NULL)
    {
        return E_POINTER;
    }
    *result = NULL;
    if (!is_shell_guid(clsid, 0x00021401))
    {
        return REGDB_E_CLASSNOTREG;
    }
    ShellLink *link = calloc(1, sizeof(ShellLink));
    if (link == NULL)
    {
        return E_OUTOFMEMORY;
    }
    link->shell_link_vtable = shell_link_slots;
    link->persist_file_vtable = persist_file_slots;
    HRESULT hr = query_interface(link, iid, result);
    if (hr != S_OK)
    {
        free(link);
    }
    return hr;
}
