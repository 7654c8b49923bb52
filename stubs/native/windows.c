/*
 * Stand-in for Windows: the Win32 DLL entry points that the back end P/Invokes
 * (kernel32 console calls and GetPrivateProfileStringW, user32 PostMessageA, msi
 * MsiEnumRelatedProducts, mpr share connections).
 * Built into one library; stubs/Windows/NativeResolver.cs maps the Windows DLL names to it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char machine_folder[4096];

/* The machine folder: its machine.json, its .ini files. */
void standin_set_machine(const char *folder)
{
    strncpy(machine_folder, folder, sizeof(machine_folder) - 1);
}

/* kernel32: this process always has the console it was started with. */
int AllocConsole(void) { return 1; }
int AttachConsole(int pid) { (void)pid; return 1; }
int FreeConsole(void) { return 1; }

/* user32: there are no windows here, so a message to one is not posted. */
int PostMessageA(void *hwnd, unsigned int msg, intptr_t wparam, intptr_t lparam)
{
    (void)msg; (void)wparam; (void)lparam;
    return hwnd != NULL;
}

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++)
        out[i] = (char)wide[i];
    out[i] = 0;
}

static char *read_machine_json(void)
{
    char path[4200];
    snprintf(path, sizeof(path), "%s/machine.json", machine_folder);
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(size + 1);
    size_t got = fread(text, 1, size, f);
    text[got] = 0;
    fclose(f);
    return text;
}

/* Case-insensitive search. */
static const char *find(const char *text, const char *word)
{
    size_t n = strlen(word);
    for (; *text; text++)
        if (strncasecmp(text, word, n) == 0)
            return text;
    return NULL;
}

/*
 * msi: the iProductIndex-th installed product whose "upgradeCode" is the given one, from the
 * "products" of machine.json ({"upgradeCode": "{...}", "productCode": "{...}", ...}).
 * 0 (ERROR_SUCCESS) with the product code in the buffer, 259 (ERROR_NO_MORE_ITEMS) when none is left.
 */
unsigned int MsiEnumRelatedProducts(const uint16_t *upgradeCode, unsigned int reserved, unsigned int index, uint16_t *productBuf)
{
    (void)reserved;
    char code[64], product[64];
    narrow(upgradeCode, code, sizeof(code));
    char *text = read_machine_json();
    if (!text)
        return 259;
    const char *at = find(text, "\"products\"");
    unsigned int seen = 0;
    unsigned int rc = 259;
    while (at && (at = find(at, "\"upgradeCode\"")) != NULL)
    {
        at += 13;
        const char *end = find(at, "\"upgradeCode\"");
        const char *value = find(at, code);
        if (!value || (end && value > end))
            continue;
        if (seen++ < index)
            continue;
        const char *pc = find(at, "\"productCode\"");
        if (!pc || (end && pc > end))
            break;
        pc = strchr(pc + 13, '{');
        size_t i = 0;
        for (; pc && pc[i] && pc[i] != '"' && i + 1 < sizeof(product); i++)
            product[i] = pc[i];
        product[i] = 0;
        for (i = 0; product[i] && i < 38; i++)
            productBuf[i] = (uint16_t)product[i];
        productBuf[i] = 0;
        rc = 0;
        break;
    }
    free(text);
    return rc;
}

/* Without the blanks (and line end) around it. */
static char *trim(char *text)
{
    while (*text == ' ' || *text == '\t')
        text++;
    size_t n = strlen(text);
    while (n > 0 && strchr(" \t\r\n", text[n - 1]))
        text[--n] = 0;
    return text;
}

/*
 * kernel32: a key's value in a section of an .ini file. A file's Windows path (c:\MCSPersonality.ini)
 * is the file of the same name in the machine folder. The default when the file, section or key is
 * missing. Returns the number of characters copied.
 */
unsigned int GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *def,
                                      uint16_t *out, unsigned int size, const uint16_t *fileName)
{
    char wanted[256], name[256], file[1024], path[5200], line[4096], value[4096];
    narrow(section, wanted, sizeof(wanted));
    narrow(key, name, sizeof(name));
    narrow(fileName, file, sizeof(file));
    const char *base = file;
    for (const char *p = file; *p; p++)
        if (*p == '\\' || *p == '/')
            base = p + 1;
    snprintf(path, sizeof(path), "%s/%s", machine_folder, base);

    int found = 0, inSection = 0;
    FILE *f = fopen(path, "r");
    while (f && !found && fgets(line, sizeof(line), f))
    {
        char *text = trim(line);
        char *equals = strchr(text, '=');
        if (*text == '[')
        {
            char *end = strchr(text, ']');
            if (end)
                *end = 0;
            inSection = strcasecmp(trim(text + 1), wanted) == 0;
        }
        else if (inSection && equals)
        {
            *equals = 0;
            if (strcasecmp(trim(text), name) == 0)
            {
                snprintf(value, sizeof(value), "%s", trim(equals + 1));
                found = 1;
            }
        }
    }
    if (f)
        fclose(f);

    unsigned int n = 0;
    for (; found && value[n] && n + 1 < size; n++)
        out[n] = (uint8_t)value[n];
    for (; !found && def && def[n] && n + 1 < size; n++)
        out[n] = def[n];
    if (size > 0)
        out[n] = 0;
    return n;
}

/*
 * mpr: connecting a share of another machine. The remote VDA stand-in (stubs/RemoteVDA) answers
 * it through the handler it registers: (remote name, user, password, 1) connects,
 * (remote name, NULL, NULL, 0) disconnects; it returns the Windows error code.
 */
typedef unsigned int (*share_handler)(const uint16_t *name, const uint16_t *user, const uint16_t *password, int connect);
static share_handler share_callback;

void standin_set_share_handler(share_handler handler)
{
    share_callback = handler;
}

typedef struct
{
    unsigned int scope, type, displayType, usage;
    uint16_t *localName, *remoteName, *comment, *provider;
} NETRESOURCEW;

unsigned int WNetAddConnection3W(void *hwnd, NETRESOURCEW *resource, const uint16_t *password, const uint16_t *user, unsigned int flags)
{
    (void)hwnd; (void)flags;
    return share_callback ? share_callback(resource->remoteName, user, password, 1) : 67; /* ERROR_BAD_NET_NAME */
}

unsigned int WNetCancelConnection2W(const uint16_t *name, unsigned int flags, int force)
{
    (void)flags; (void)force;
    return share_callback ? share_callback(name, NULL, NULL, 0) : 2250; /* ERROR_NOT_CONNECTED */
}
