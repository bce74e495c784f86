/*
 * Stand-in for pixcpp.dll, the console SDK's native disassembler and PDB symbol reader that
 * TraceDumpEngine calls (NativeMethods.cs). That DLL can't be had here, so this small replacement
 * does the same work for this machine: Disasm hands the opcode to capstone (PowerPC, 32-bit,
 * big-endian), and the symbol calls read the plain-text symbol file that stands in for a PDB
 * (stubs/SYMBOLS.md). Built as libpixcpp.so beside every assembly that loads it.
 */
#include <capstone/capstone.h>
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t start, length; char *name; } Symbol;
typedef struct { uint32_t address; int line; char *path; } Line;
typedef struct { uint32_t load, size; Symbol *syms; int nsyms; Line *lines; int nlines; } Module;

static Module s_modules[32];
static int s_count;
static char *s_lastBase;
static uint32_t *s_lastData;
static int s_lastCount;

static void copy_out(char *out, int outSize, const char *text)
{
    if (out == NULL || outSize <= 0) return;
    snprintf(out, (size_t)outSize, "%s", text);
}

static uint32_t swap32(uint32_t v)
{
    return (v >> 24) | ((v >> 8) & 0xff00) | ((v << 8) & 0xff0000) | (v << 24);
}

/* The guid as .NET's Guid(byte[]) prints it, from the 16 bytes the trace holds. */
static void guid_text(const unsigned char *b, char *out)
{
    sprintf(out, "%02X%02X%02X%02X-%02X%02X-%02X%02X-%02X%02X-%02X%02X%02X%02X%02X%02X",
            b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
}

static void free_module(Module *m)
{
    for (int i = 0; i < m->nsyms; i++) free(m->syms[i].name);
    for (int i = 0; i < m->nlines; i++) free(m->lines[i].path);
    free(m->syms);
    free(m->lines);
    memset(m, 0, sizeof(*m));
}

static void drop_all(void)
{
    for (int i = 0; i < s_count; i++) free_module(&s_modules[i]);
    s_count = 0;
}

/* Reads one symbol file; returns 1 when it exists and its guid and age are the module's. */
static int load_file(const char *path, const char *guid, uint32_t age, Module *m)
{
    FILE *f = fopen(path, "r");
    if (f == NULL) return 0;
    char buf[2048], word[64], name[1024];
    int matched = 0;
    while (fgets(buf, sizeof(buf), f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        for (char *c = buf; *c; c++)
            if (*c == '#' && (c == buf || isspace((unsigned char)c[-1]))) { *c = 0; break; }
        unsigned a, b;
        int n = 0;
        if (sscanf(buf, "%63s", word) != 1) continue;
        if (strcmp(word, "guid") == 0 && sscanf(buf, "%*s %1023s age %u", name, &a) == 2) {
            char *g = name + (name[0] == '{');
            g[strcspn(g, "}")] = 0;
            matched = strcasecmp(g, guid) == 0 && a == age;
        } else if ((strcmp(word, "public") == 0 || strcmp(word, "function") == 0) &&
                   sscanf(buf, "%*s %x %x %1023s", &a, &b, name) == 3) {
            m->syms = realloc(m->syms, sizeof(Symbol) * (m->nsyms + 1));
            m->syms[m->nsyms++] = (Symbol){ m->load + a, b, strdup(name) };
        } else if (strcmp(word, "line") == 0 && sscanf(buf, "%*s %x %d %n", &a, (int *)&b, &n) == 2 && n > 0) {
            m->lines = realloc(m->lines, sizeof(Line) * (m->nlines + 1));
            m->lines[m->nlines++] = (Line){ m->load + a, (int)b, strdup(buf + n) };
        }
    }
    fclose(f);
    if (!matched) free_module(m);
    return matched;
}

static int load_all(const char *basePath, const uint32_t *data, int count, char *status, int statusSize)
{
    drop_all();
    char text[8192] = "";
    int loaded = 0;
    uint32_t numModules = count > 1 ? swap32(data[1]) : 0;
    if (numModules > 32) numModules = 32;
    for (uint32_t i = 0; i < numModules && 2 + (i + 1) * 84 <= (uint32_t)count; i++) {
        const uint32_t *w = data + 2 + i * 84;
        char name[45] = "", pdb[261] = "", guid[40], path[4096];
        memcpy(name, w + 3, 44);
        memcpy(pdb, w + 19, 260);
        guid_text((const unsigned char *)(w + 15), guid);
        Module m = { swap32(w[0]), swap32(w[1]) };
        int ok = load_file(pdb, guid, w[14], &m);
        if (!ok) {
            const char *file = pdb;
            for (const char *c = pdb; *c; c++) if (*c == '\\' || *c == '/') file = c + 1;
            snprintf(path, sizeof(path), "%s/%s", basePath && basePath[0] ? basePath : ".", file);
            ok = load_file(path, guid, w[14], &m);
        } else {
            snprintf(path, sizeof(path), "%s", pdb);
        }
        size_t used = strlen(text);
        if (ok) {
            s_modules[s_count++] = m;
            loaded++;
            snprintf(text + used, sizeof(text) - used, "%s: symbols loaded from %s\r\n", name, path);
        } else {
            snprintf(text + used, sizeof(text) - used, "%s: no matching symbols for %s\r\n", name, pdb);
        }
    }
    copy_out(status, statusSize, text);
    return loaded;
}

static Symbol *find_symbol(uint32_t address, Module **owner)
{
    Symbol *best = NULL;
    for (int i = 0; i < s_count; i++) {
        Module *m = &s_modules[i];
        for (int j = 0; j < m->nsyms; j++) {
            Symbol *s = &m->syms[j];
            if (address >= s->start && address - s->start < s->length && (best == NULL || s->start > best->start)) {
                best = s;
                *owner = m;
            }
        }
    }
    return best;
}

/* The nearest line record at or below the address inside symbol s of module m. */
static Line *find_line(uint32_t address, Module *m, Symbol *s)
{
    Line *best = NULL;
    if (s == NULL) return NULL;
    for (int i = 0; i < m->nlines; i++) {
        Line *l = &m->lines[i];
        if (l->address >= s->start && l->address <= address && (best == NULL || l->address > best->address)) best = l;
    }
    return best;
}

int InitSymbols(const char *basePath, const uint32_t *data, int count, char *statusText, int statusSize)
{
    free(s_lastBase);
    free(s_lastData);
    s_lastBase = strdup(basePath ? basePath : "");
    s_lastData = malloc(sizeof(uint32_t) * (count > 0 ? count : 1));
    memcpy(s_lastData, data, sizeof(uint32_t) * (count > 0 ? count : 0));
    s_lastCount = count;
    return load_all(basePath, data, count, statusText, statusSize);
}

int DescribeAddress(uint32_t address, int category, uint32_t *symbolAddress, char *output, int outSize)
{
    Module *m = NULL;
    char text[2048];
    Symbol *s = find_symbol(address, &m);
    symbolAddress[0] = 0;
    if (category == 0) {
        snprintf(text, sizeof(text), "%08x", address);
        symbolAddress[0] = address;
    } else if (s == NULL) {
        text[0] = 0;
    } else {
        symbolAddress[0] = s->start;
        if (category == 2) {
            snprintf(text, sizeof(text), "%s", s->name);
        } else {
            Line *l = find_line(address, m, s);
            if (l != NULL)
                snprintf(text, sizeof(text), "%s+0x%x %s(%d)\r\n", s->name, address - s->start, l->path, l->line);
            else
                snprintf(text, sizeof(text), "%s+0x%x\r\n", s->name, address - s->start);
        }
    }
    copy_out(output, outSize, text);
    return (int)strlen(text);
}

int MapAddress(uint32_t address, char *output, int outSize, int *line)
{
    Module *m = NULL;
    Symbol *s = find_symbol(address, &m);
    Line *l = find_line(address, m, s);
    copy_out(output, outSize, l != NULL ? l->path : "");
    if (l == NULL) return 0;
    *line = l->line;
    return 1;
}

void FreeSymbols(void) { drop_all(); }

void FreeLocalSymbols(void) { drop_all(); }

void ReloadLocalSymbols(void)
{
    if (s_lastData != NULL) load_all(s_lastBase, s_lastData, s_lastCount, NULL, 0);
}

static csh s_handle;
static int s_counting, s_width;

void Disasm_CountFieldSizes(void) { s_counting = 1; s_width = 0; }

void Disasm_UseFieldSizes(void) { s_counting = 0; }

uint32_t Disasm(uint32_t iar, uint32_t opcode, const char *extras, char *buf, int nMaxCount)
{
    unsigned char bytes[4] = { opcode >> 24, opcode >> 16, opcode >> 8, opcode };
    char mnemonic[64], operands[256] = "", text[1024];
    cs_insn *insn = NULL;
    if (s_handle == 0 && cs_open(CS_ARCH_PPC, CS_MODE_32 | CS_MODE_BIG_ENDIAN, &s_handle) != CS_ERR_OK) s_handle = 0;
    if (s_handle != 0 && cs_disasm(s_handle, bytes, 4, iar, 1, &insn) == 1) {
        snprintf(mnemonic, sizeof(mnemonic), "%s", insn->mnemonic);
        snprintf(operands, sizeof(operands), "%s", insn->op_str);
        cs_free(insn, 1);
    } else {
        snprintf(mnemonic, sizeof(mnemonic), ".long");
        snprintf(operands, sizeof(operands), "0x%08x", opcode);
    }
    int len = (int)strlen(mnemonic);
    if (s_counting && len > s_width) s_width = len;
    int width = s_counting ? 0 : s_width;
    if (operands[0] != 0)
        snprintf(text, sizeof(text), "%-*s %s", width, mnemonic, operands);
    else
        snprintf(text, sizeof(text), "%-*s", width, mnemonic);
    if (extras != NULL && extras[0] != 0) {
        size_t used = strlen(text);
        snprintf(text + used, sizeof(text) - used, " %s", extras);
    }
    copy_out(buf, nMaxCount, text);
    return (uint32_t)strlen(text);
}
