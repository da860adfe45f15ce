/* Stand-in for GetPrivateProfileStringW of Windows' KERNEL32.DLL, which Mono resolves inside its
 * own process: loaded with LD_PRELOAD into fastcgi-mono-server4, it reads an INI file for INIHelper.
 * Arguments are UTF-16; the file is read as 8-bit text, '\' in its path as '/'.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++)
        out[i] = wide[i] == '\\' ? '/' : (char)wide[i];
    out[i] = 0;
}

static char *trim(char *text)
{
    char *end = text + strlen(text);
    while (isspace((unsigned char)*text))
        text++;
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = 0;
    return text;
}

/* Appends text and its NUL to the buffer; returns 0 once the buffer is full. */
static int append(uint16_t *buffer, int size, int *used, const char *text, int list)
{
    int room = size - *used - (list ? 2 : 1);
    int length = (int)strlen(text), truncated = length > room;
    if (truncated)
        length = room < 0 ? 0 : room;
    for (int i = 0; i < length; i++)
        buffer[(*used)++] = (unsigned char)text[i];
    buffer[(*used)++] = 0;
    return !truncated;
}

int GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *defaultValue,
                             uint16_t *buffer, int size, const uint16_t *fileName)
{
    char path[4096], wantedSection[1024], wantedKey[1024], value[1024], line[4096], current[1024] = "";
    int used = 0, found = 0, full = 0;
    if (size < 2 || !buffer)
        return 0;
    narrow(fileName, path, sizeof path);
    narrow(section, wantedSection, sizeof wantedSection);
    narrow(key, wantedKey, sizeof wantedKey);
    narrow(defaultValue, value, sizeof value);

    FILE *file = fopen(path, "r");
    while (file && !found && !full && fgets(line, sizeof line, file)) {
        char *text = trim(line), *separator = strchr(text, '=');
        if (*text == '[' && strchr(text, ']')) {
            *strchr(text, ']') = 0;
            snprintf(current, sizeof current, "%s", trim(text + 1));
            if (!section)
                full = !append(buffer, size, &used, current, 1);
        } else if (section && separator && *text != ';' && strcasecmp(current, wantedSection) == 0) {
            *separator = 0;
            if (!key)
                full = !append(buffer, size, &used, trim(text), 1);
            else if (strcasecmp(trim(text), wantedKey) == 0) {
                snprintf(value, sizeof value, "%s", trim(separator + 1));
                found = 1;
            }
        }
    }
    if (file)
        fclose(file);

    if (section && key) {
        append(buffer, size, &used, value, 0);
        return used - 1;
    }
    buffer[used] = 0;
    return used - full;
}
