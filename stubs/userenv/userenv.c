/* Stands in for userenv.dll DeleteProfile: deletes the ProfileList\<sid> key in Mono's registry
   ($MONO_REGISTRY_PATH), the folder its ProfileImagePath names and the profile's Win32_UserProfile
   instance in $STANDIN_ROOT/wmi.xml; FALSE when there is no such key. */
#define _GNU_SOURCE
#include <ctype.h>
#include <ftw.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <unistd.h>

static int removeEntry(const char *p, const struct stat *s, int flag, struct FTW *ftw)
{
    return remove(p);
}

static void removeTree(const char *p)
{
    nftw(p, removeEntry, 16, FTW_DEPTH | FTW_PHYS);
}

/* Undoes the escaping Mono writes into values.xml */
static void unescape(char *s)
{
    static const char *entities[] = { "&amp;&", "&lt;<", "&gt;>", "&quot;\"", "&apos;'" };
    char *o = s;
    while (*s)
    {
        int i = 0;
        while (i < 5 && strncmp(s, entities[i], strlen(entities[i]) - 1))
        {
            i++;
        }
        if (i < 5)
        {
            s += strlen(entities[i]) - 1;
            *o++ = entities[i][strlen(entities[i]) - 1];
        }
        else
        {
            *o++ = *s++;
        }
    }
    *o = 0;
}

/* The whole of a file, to be freed; NULL when it can't be read */
static char *readFile(const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f)
    {
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *text = malloc(size + 1);
    text[fread(text, 1, size, f)] = 0;
    fclose(f);
    return text;
}

/* Drops the Win32_UserProfile <instance> whose SID property is sid, with its line, from wmi.xml */
static void removeInstance(const char *sid)
{
    char path[4096], property[512];
    snprintf(path, sizeof path, "%s/wmi.xml", getenv("STANDIN_ROOT"));
    /* The SID is the one property of the class whose value is a SID, with or without a type */
    snprintf(property, sizeof property, ">%s</property>", sid);
    char *xml = readFile(path);
    if (!xml)
    {
        return;
    }
    char *cls = strstr(xml, "<class name=\"Win32_UserProfile\">");
    char *end = cls ? strstr(cls, "</class>") : NULL;
    char *p = cls ? strcasestr(cls, property) : NULL;
    if (p && (!end || p < end))
    {
        char *start = p, *stop = strstr(p, "</instance>") + strlen("</instance>");
        while (strncmp(start, "<instance>", strlen("<instance>")))
        {
            start--;
        }
        while (start[-1] == ' ' || start[-1] == '\t')
        {
            start--;
        }
        stop += strncmp(stop, "\r\n", 2) ? *stop == '\n' : 2;
        FILE *f = fopen(path, "w");
        fwrite(xml, 1, start - xml, f);
        fputs(stop, f);
        fclose(f);
    }
    free(xml);
}

int DeleteProfile(const char16_t *sid, const char16_t *profilePath, const char16_t *computerName)
{
    char key[4096];
    int n = snprintf(key, sizeof key, "%s/LocalMachine/software/microsoft/windows nt/currentversion/profilelist/",
        getenv("MONO_REGISTRY_PATH")), start = n;
    /* A SID is ASCII; Mono keeps key folders in lower case */
    while (*sid)
    {
        key[n++] = tolower(*sid++);
    }
    key[n] = 0;
    if (access(key, F_OK))
    {
        return 0;
    }
    strcpy(key + n, "/values.xml");
    char *xml = readFile(key);
    key[n] = 0;
    /* Mono writes <value name="ProfileImagePath" type="...">PATH</value> */
    char *v = xml ? strstr(xml, "name=\"ProfileImagePath\"") : NULL;
    if (v && (v = strchr(v, '>')))
    {
        *strchr(++v, '<') = 0;
        unescape(v);
        removeTree(v);
    }
    free(xml);
    removeTree(key);
    removeInstance(key + start);
    return 1;
}
