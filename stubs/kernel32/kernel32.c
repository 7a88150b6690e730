/* Stand-in for the two Windows profile (INI file) functions of kernel32 that
   Form1.cs and about.cs import: GetPrivateProfileString and
   WritePrivateProfileString. Built as libkernel32.so beside update.exe, where
   Mono finds DllImport("kernel32"). Strings arrive as UTF-8; a backslash in a
   path is a separator; section and key names match without regard to case or
   surrounding spaces. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static FILE *open_profile(const char *path, const char *mode)
{
    char unix_path[4096];
    size_t i;
    for (i = 0; path[i] && i < sizeof unix_path - 1; i++)
        unix_path[i] = path[i] == '\\' ? '/' : path[i];
    unix_path[i] = 0;
    return fopen(unix_path, mode);
}

static char *read_file(const char *path, long *len)
{
    FILE *f = open_profile(path, "rb");
    char *text;
    *len = 0;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(*len + 1);
    *len = (long)fread(text, 1, *len, f);
    text[*len] = 0;
    fclose(f);
    return text;
}

/* Whether [start, end) holds name once surrounding blanks are left out. */
static int same_name(const char *start, const char *end, const char *name)
{
    while (start < end && isspace((unsigned char)*start)) start++;
    while (end > start && isspace((unsigned char)end[-1])) end--;
    while (*name && isspace((unsigned char)*name)) name++;
    size_t n = strlen(name);
    while (n && isspace((unsigned char)name[n - 1])) n--;
    return (size_t)(end - start) == n && strncasecmp(start, name, n) == 0;
}

/* Finds key in section. Sets *value and *value_end to the value with its
   blanks left out, *line and *line_end to the key's line (no line break), and
   *section_end to where a new key of the section goes; each is NULL when
   missing. */
static void find_key(char *text, const char *section, const char *key,
                     char **line, char **line_end, char **value, char **value_end,
                     char **section_end)
{
    int in_section = 0;
    char *p = text;
    *line = *line_end = *value = *value_end = *section_end = NULL;
    while (p && *p) {
        char *end = p + strcspn(p, "\r\n");
        char *next = *end ? end + strspn(end, "\r\n") : NULL;
        char *start = p + strspn(p, " \t");
        char *eq = memchr(start, '=', end - start);
        char *close = memchr(start, ']', end - start);
        if (*start == '[' && close) {
            if (in_section)
                return;
            in_section = same_name(start + 1, close, section);
        } else if (in_section && eq && same_name(start, eq, key)) {
            *line = p;
            *line_end = end;
            for (*value = eq + 1; *value < end && isspace((unsigned char)**value); (*value)++);
            for (*value_end = end; *value_end > *value && isspace((unsigned char)(*value_end)[-1]); (*value_end)--);
            return;
        }
        if (in_section && start < end)
            *section_end = next ? next : end;
        p = next;
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    long len;
    char *text = read_file(path, &len);
    char *line, *line_end, *value, *value_end, *section_end;
    const char *result = def;
    size_t n = strlen(def);
    if (text) {
        find_key(text, section, key, &line, &line_end, &value, &value_end, &section_end);
        if (value) {
            result = value;
            n = value_end - value;
        }
    }
    if (n > (size_t)size - 1)
        n = size - 1;
    memcpy(buffer, result, n);
    buffer[n] = 0;
    free(text);
    return (int)n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *path)
{
    long len;
    char *text = read_file(path, &len);
    char *line, *line_end, *old, *old_end, *section_end;
    char *before_end, *after;
    FILE *f;
    if (!text) {
        text = calloc(1, 1);
        len = 0;
    }
    find_key(text, section, key, &line, &line_end, &old, &old_end, &section_end);
    f = open_profile(path, "wb");
    if (!f) {
        free(text);
        return 0;
    }
    before_end = line ? line : section_end ? section_end : text + len;
    after = line ? line_end : before_end;
    fwrite(text, 1, before_end - text, f);
    if (!line && !section_end) {
        if (len && text[len - 1] != '\n')
            fputs("\r\n", f);
        fprintf(f, "[%s]\r\n", section);
    } else if (!line && before_end > text && before_end[-1] != '\n') {
        fputs("\r\n", f);
    }
    fprintf(f, "%s=%s", key, value);
    if (!line)
        fputs("\r\n", f);
    fputs(after, f);
    fclose(f);
    free(text);
    return 1;
}
