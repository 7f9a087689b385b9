/* Stand-in for Windows Installer (msi.dll), which Linux lacks: only the three functions Setup.exe calls.
   Its state is the text file named by MSI_PRODUCTS (unset or no file: nothing is installed),
   one installed product a line: {ProductCode} VersionString Feature... */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

static char line[4096];

static void narrow(const uint16_t *text, char *out, size_t size)
{
    size_t i = 0;
    for (; text && text[i] && i < size - 1; i++) out[i] = (char)text[i];
    out[i] = 0;
}

/* Returns the product's version, or NULL when it is not listed; strtok(NULL, ...) then gives its features. */
static char *find(const uint16_t *product)
{
    char code[256], *found = NULL;
    const char *path = getenv("MSI_PRODUCTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    narrow(product, code, sizeof code);
    while (file && !found && fgets(line, sizeof line, file))
    {
        char *first = strtok(line, " \t\r\n");
        if (first && strcmp(first, code) == 0) found = strtok(NULL, " \t\r\n");
    }
    if (file) fclose(file);
    return found;
}

int MsiQueryProductState(const uint16_t *product)
{
    return find(product) ? 5 : -1;
}

int MsiGetProductInfoEx(const uint16_t *product, const uint16_t *userSid, int context, const uint16_t *property, uint16_t *value, int *length)
{
    char name[64], *version = find(product);
    int i, count;
    narrow(property, name, sizeof name);
    if (!version) return 1605;
    if (strcmp(name, "VersionString") != 0) return 1608;
    count = (int)strlen(version);
    if (count + 1 > *length) { *length = count; return 234; }
    for (i = 0; i <= count; i++) value[i] = (uint8_t)version[i];
    *length = count;
    return 0;
}

int MsiQueryFeatureState(const uint16_t *product, const uint16_t *feature)
{
    char name[256], *installed;
    narrow(feature, name, sizeof name);
    if (find(product))
        while ((installed = strtok(NULL, " \t\r\n")))
            if (strcmp(installed, name) == 0) return 3;
    return -1;
}
