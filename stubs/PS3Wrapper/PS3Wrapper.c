/*
 * Stand-in for PS3Wrapper.dll, the outside engine that opens a device description and reads and
 * writes a drive's parameters. Neither the engine nor the drive is rebuilt: this plain C library
 * exports every function that Wrapper (src/Wrapper.cs) declares and answers from a description
 * file, the path given to pam_create_instance. PS3Wrapper.targets builds it as libPS3Wrapper.dll.so.
 *
 * As Wrapper marshals them: a bool is a 4-byte int, a BStr string a null-terminated UTF-16 string,
 * a plain string a UTF-8 char*, a ref a pointer. The instance is also the pIUmasMb handle of the
 * file calls. Every string returned is a new buffer that ReleaseStringMemory frees.
 *
 * Description file: plain text, one record a line, fields separated by blanks, numbers decimal
 * (negative allowed) or 0x hexadecimal; empty lines and lines starting with '#' are skipped.
 *   dico VERSION EVOLUTION_INDEX PAM_EVOLUTION_INDEX
 *   param MNEMO ADDRESS TYPE SAFETY STORAGE MIN MAX DEFAULT DECIMALS SIGNED UNIT UNIT_ID
 *         UNIT_INDEX UNIT_MULTIPLIER EEPROM_GP_ZONE_MASK [VALUE=MNEMO ...]
 *   block EVOLUTION_INDEX FIRST_ADDRESS NUMBER_OF_PARAMETERS
 *   family IDENTIFIER [ADDRESS ...]
 *   function IDENTIFIER NAME [ADDRESS ...]
 * TYPE, SAFETY and STORAGE are the numbers of Parameter's enums and SIGNED is 0 or 1. The
 * VALUE=MNEMO pairs are the values of a list parameter or the specific values of a mixed one.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_NAME 32
#define MAX_VALUES 32
#define MAX_ADDRESSES 64
#define MAX_PARAMS 512
#define MAX_GROUPS 64
#define MAX_TOKENS 80
#define LIST_TYPE 2
#define BLANKS " \t\r\n"

typedef struct
{
    char mnemo[MAX_NAME], unit[MAX_NAME], unit_id[MAX_NAME];
    uint16_t address, min, max, def, value, unit_index, zone_mask;
    int16_t unit_multiplier;
    int type, safety, storage, decimals, is_signed, count;
    uint16_t values[MAX_VALUES];
    char names[MAX_VALUES][MAX_NAME];
} Param;

/* A family, or an applicative function with its name. */
typedef struct
{
    uint16_t identifier;
    char name[MAX_NAME];
    int count;
    uint16_t addresses[MAX_ADDRESSES];
} Group;

typedef struct
{
    uint8_t evolution_index, count;
    uint16_t first_address;
} Block;

typedef struct
{
    uint8_t version, evolution_index, pam_evolution_index;
    int nblocks, nfamilies, nfunctions;
    Block blocks[MAX_GROUPS];
    Group families[MAX_GROUPS], functions[MAX_GROUPS];
} Dico;

typedef struct
{
    char path[4096];
    int nparams, consistent, errors, modified;
    Param params[MAX_PARAMS];
    Dico dico;
    uint8_t identifiers[4];
    uint16_t file_size;
    uint8_t *file;
} Pam;

/* Converts a UTF-16 string to UTF-8; one that does not fit gives "". */
static char *utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        }
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n + len >= size)
        {
            n = 0;
            break;
        }
        /* The lead byte carries len high bits (none for ASCII), each further byte six bits. */
        out[n++] = (char)((len == 1 ? 0 : (0xF00 >> len) & 0xFF) | (c >> (6 * (len - 1))));
        for (int i = len - 2; i >= 0; i--)
        {
            out[n++] = (char)(0x80 | ((c >> (6 * i)) & 0x3F));
        }
    }
    out[n] = 0;
    return out;
}

static Param *find(Pam *pam, const char *mnemo)
{
    for (int i = 0; pam && mnemo && i < pam->nparams; i++)
    {
        if (strcmp(pam->params[i].mnemo, mnemo) == 0)
        {
            return &pam->params[i];
        }
    }
    return NULL;
}

static Param *find_bstr(Pam *pam, const uint16_t *mnemo)
{
    char name[MAX_NAME];
    return find(pam, utf8(mnemo, name, sizeof name));
}

static int numbers(char **tokens, int count, long *out)
{
    for (int i = 0; i < count; i++)
    {
        char *end;
        out[i] = strtol(tokens[i], &end, 0);
        if (end == tokens[i] || *end)
        {
            return 0;
        }
    }
    return 1;
}

static int copy(char *to, const char *from)
{
    return strlen(from) < MAX_NAME && strcpy(to, from);
}

static int parse_param(Pam *pam, char **tok, int n)
{
    Param *p = &pam->params[pam->nparams];
    long v[16], value;
    if (n < 16 || n - 16 > MAX_VALUES || pam->nparams == MAX_PARAMS || !copy(p->mnemo, tok[1])
        || !numbers(tok + 2, 9, v + 2) || !copy(p->unit, tok[11]) || !copy(p->unit_id, tok[12])
        || !numbers(tok + 13, 3, v + 13))
    {
        return 0;
    }
    p->address = v[2];
    p->type = v[3];
    p->safety = v[4];
    p->storage = v[5];
    p->min = v[6];
    p->max = v[7];
    p->value = p->def = v[8];
    p->decimals = v[9];
    p->is_signed = v[10] != 0;
    p->unit_index = v[13];
    p->unit_multiplier = v[14];
    p->zone_mask = v[15];
    for (p->count = 0; p->count < n - 16; p->count++)
    {
        char *pair = tok[16 + p->count], *name = strchr(pair, '=');
        if (!name)
        {
            return 0;
        }
        *name++ = 0;
        if (!numbers(&pair, 1, &value) || !copy(p->names[p->count], name))
        {
            return 0;
        }
        p->values[p->count] = value;
    }
    pam->nparams++;
    return 1;
}

static int parse_group(Group *groups, int *count, char **tok, int n, int named)
{
    Group *g = &groups[*count];
    long v[MAX_ADDRESSES + 1];
    int addresses = n - 2 - named;
    if (*count == MAX_GROUPS || addresses < 0 || addresses > MAX_ADDRESSES || !numbers(tok + 1, 1, v)
        || (named && !copy(g->name, tok[2])) || !numbers(tok + 2 + named, addresses, v + 1))
    {
        return 0;
    }
    g->identifier = v[0];
    for (g->count = 0; g->count < addresses; g->count++)
    {
        g->addresses[g->count] = v[g->count + 1];
    }
    (*count)++;
    return 1;
}

static int parse_line(Pam *pam, char **tok, int n)
{
    Dico *d = &pam->dico;
    long v[3];
    if (strcmp(tok[0], "param") == 0)
    {
        return parse_param(pam, tok, n);
    }
    if (strcmp(tok[0], "family") == 0)
    {
        return parse_group(d->families, &d->nfamilies, tok, n, 0);
    }
    if (strcmp(tok[0], "function") == 0)
    {
        return parse_group(d->functions, &d->nfunctions, tok, n, 1);
    }
    if (n != 4 || !numbers(tok + 1, 3, v))
    {
        return 0;
    }
    if (strcmp(tok[0], "dico") == 0)
    {
        d->version = v[0];
        d->evolution_index = v[1];
        d->pam_evolution_index = v[2];
        return 1;
    }
    if (strcmp(tok[0], "block") == 0 && d->nblocks < MAX_GROUPS)
    {
        Block *b = &d->blocks[d->nblocks++];
        b->evolution_index = v[0];
        b->first_address = v[1];
        b->count = v[2];
        return 1;
    }
    return 0;
}

static char *join_mnemos(Pam *pam, int first, int end)
{
    char *s = calloc((size_t)(end - first) * MAX_NAME + 1, 1);
    for (int i = first; s && i < end; i++)
    {
        if (i > first)
        {
            strcat(s, ";");
        }
        strcat(s, pam->params[i].mnemo);
    }
    return s;
}

static int owns(const void *items, int count, size_t size, const void *item)
{
    uintptr_t first = (uintptr_t)items, at = (uintptr_t)item;
    return at >= first && at < first + count * size && (at - first) % size == 0;
}

static int group_address(Group *g, uint16_t *out, int index)
{
    if (index < 0 || index >= g->count)
    {
        return 0;
    }
    *out = g->addresses[index];
    return 1;
}

static int group_knows(Group *g, uint16_t address)
{
    for (int i = 0; i < g->count; i++)
    {
        if (g->addresses[i] == address)
        {
            return 1;
        }
    }
    return 0;
}

static int accepts(Param *p, uint16_t value)
{
    int listed = p->type != LIST_TYPE;
    for (int i = 0; i < p->count; i++)
    {
        listed |= p->values[i] == value;
    }
    if (p->is_signed)
    {
        return listed && (int16_t)value >= (int16_t)p->min && (int16_t)value <= (int16_t)p->max;
    }
    return listed && value >= p->min && value <= p->max;
}

/* Entry point */

void *pam_create_instance(const uint16_t *path)
{
    Pam *pam;
    if (!path || !*path || !(pam = calloc(1, sizeof(Pam))))
    {
        return NULL;
    }
    utf8(path, pam->path, sizeof pam->path);
    pam->consistent = 1;
    pam->modified = -1;
    return pam;
}

uint32_t pam_destroy_instance(Pam *pam)
{
    if (pam)
    {
        free(pam->file);
    }
    free(pam);
    return 0;
}

/* IPam */

int load_device_description(Pam *pam)
{
    char line[4096], *tok[MAX_TOKENS];
    int ok = 1;
    FILE *f = pam ? fopen(pam->path, "r") : NULL;
    if (!f)
    {
        return 0;
    }
    memset(&pam->dico, 0, sizeof pam->dico);
    pam->nparams = 0;
    pam->modified = -1;
    while (ok && fgets(line, sizeof line, f))
    {
        int n = 0;
        for (char *t = strtok(line, BLANKS); t; t = strtok(NULL, BLANKS), n++)
        {
            if (n < MAX_TOKENS)
            {
                tok[n] = t;
            }
        }
        /* A line of more than MAX_TOKENS fields fails the limits of its record. */
        if (n > 0 && tok[0][0] != '#')
        {
            ok = n <= MAX_TOKENS && parse_line(pam, tok, n);
        }
    }
    fclose(f);
    return ok;
}

Dico *get_dictionary(Pam *pam)
{
    return pam ? &pam->dico : NULL;
}

int release_dictionary(Pam *pam, Dico *dico)
{
    return pam && dico == &pam->dico;
}

int back_to_factory_settings(Pam *pam)
{
    for (int i = 0; i < pam->nparams; i++)
    {
        pam->params[i].value = pam->params[i].def;
    }
    return 1;
}

int disable_consistency(Pam *pam)
{
    pam->consistent = 0;
    return 1;
}

int enable_consistency(Pam *pam)
{
    pam->consistent = 1;
    return 1;
}

int release_PM_applicative_function(Pam *pam, Group *function)
{
    return pam && owns(pam->dico.functions, pam->dico.nfunctions, sizeof(Group), function);
}

int flush_errors(Pam *pam)
{
    int had_errors = pam->errors > 0;
    pam->errors = 0;
    return had_errors;
}

int write_value(Pam *pam, uint16_t value, const uint16_t *mnemo)
{
    Param *p = find_bstr(pam, mnemo);
    if (!p || (pam->consistent && !accepts(p, value)))
    {
        if (pam)
        {
            pam->errors++;
        }
        return 0;
    }
    pam->modified = p->value != value ? (int)(p - pam->params) : -1;
    p->value = value;
    return 1;
}

/* The calls that answer from one parameter: false for an unknown mnemonic. */
#define DESCRIBE(name, answer, ...) \
    int name(Pam *pam, __VA_ARGS__, const uint16_t *mnemo) \
    { \
        Param *p = find_bstr(pam, mnemo); \
        if (p) \
        { \
            answer; \
        } \
        return p != NULL; \
    }

DESCRIBE(get_address, *out = p->address, uint16_t *out)
DESCRIBE(read_value, *out = p->value, uint16_t *out)
DESCRIBE(get_types, (*type = p->type, *safety = p->safety, *storage = p->storage), int *type, int *safety, int *storage)
DESCRIBE(get_range, (*min = p->min, *max = p->max), uint16_t *min, uint16_t *max)
DESCRIBE(get_possible_list_values, (*count = p->count, *values = p->values), int *count, uint16_t **values)
DESCRIBE(get_producer_affected_values, (*count = p->count, *values = p->values), int *count, uint16_t **values)
DESCRIBE(get_producer_default_values, (*count = 1, *values = p->def), int *count, uint16_t *values)
DESCRIBE(get_default_value, *out = p->def, uint16_t *out)
DESCRIBE(get_unit_drivecom, (*index = p->unit_index, *multiplier = p->unit_multiplier), uint16_t *index, int16_t *multiplier)
DESCRIBE(get_number_of_decimals, *out = p->decimals, int *out)
DESCRIBE(is_signed, *out = p->is_signed, int *out)
DESCRIBE(get_number_of_list_mnemonics, *out = p->count, int *out)
DESCRIBE(get_number_of_mixed_mnemonics, *out = p->count, int *out)
DESCRIBE(get_eeprom_gp_zone_mask_value, *out = p->zone_mask, uint16_t *out)

int is_known_by_a_device(Pam *pam, int *known, const uint16_t *mnemo)
{
    *known = find_bstr(pam, mnemo) != NULL;
    return 1;
}

void get_unit_mnemonic(Pam *pam, const char *mnemo, char **result)
{
    Param *p = find(pam, mnemo);
    *result = p ? strdup(p->unit) : NULL;
}

void get_one_list_mnemonic(Pam *pam, int index, const uint16_t *mnemo, char **result)
{
    Param *p = find_bstr(pam, mnemo);
    *result = p && index >= 0 && index < p->count ? strdup(p->names[index]) : NULL;
}

char *get_one_mixed_specific_value(Pam *pam, uint16_t *value, int index, const uint16_t *mnemo)
{
    Param *p = find_bstr(pam, mnemo);
    if (!p || index < 0 || index >= p->count)
    {
        return NULL;
    }
    *value = p->values[index];
    return strdup(p->names[index]);
}

char *get_all_parameters_mnemos(Pam *pam)
{
    return join_mnemos(pam, 0, pam->nparams);
}

void ReleaseStringMemory(Pam *pam, char *buffer)
{
    free(buffer);
}

char *get_parameters_modified_during_the_last_writing_of_parameter_value(Pam *pam)
{
    return pam->modified < 0 ? strdup("") : join_mnemos(pam, pam->modified, pam->modified + 1);
}

char *get_unit_id(Pam *pam, const char *mnemo)
{
    Param *p = find(pam, mnemo);
    return p ? strdup(p->unit_id) : NULL;
}

void set_NCV_VCAL(Pam *pam, uint16_t ncv, uint16_t vcal, uint16_t spn, uint16_t sfe1, uint16_t sfe2,
                  uint16_t sfe3, uint16_t sfe4, uint16_t pwvu, uint16_t c1ct, const uint16_t *product_name)
{
    static const char *names[] = { "NCV", "VCAL", "SPN", "SFE1", "SFE2", "SFE3", "SFE4", "PWVU", "C1CT" };
    uint16_t values[] = { ncv, vcal, spn, sfe1, sfe2, sfe3, sfe4, pwvu, c1ct };
    for (int i = 0; i < 9; i++)
    {
        Param *p = find(pam, names[i]);
        if (p)
        {
            p->value = values[i];
        }
    }
}

int set_file_identifiers(Pam *pam, uint8_t type, uint8_t sub_type, uint8_t version, uint8_t sub_version)
{
    uint8_t identifiers[4] = { type, sub_type, version, sub_version };
    memcpy(pam->identifiers, identifiers, 4);
    return 1;
}

int set_file_size(Pam *pam, uint16_t size)
{
    free(pam->file);
    pam->file = calloc(size, 1);
    pam->file_size = pam->file ? size : 0;
    return pam->file || !size;
}

uint16_t get_file_size(Pam *pam)
{
    return pam->file_size;
}

uint8_t *get_file_buffer(Pam *pam)
{
    return pam->file;
}

/* Device to file: the four identifiers, then each parameter's address and value, little-endian. */
int upload_file(Pam *pam, int *recreated)
{
    uint16_t size = 4 + 4 * pam->nparams;
    *recreated = size != pam->file_size;
    if (*recreated && !set_file_size(pam, size))
    {
        return 0;
    }
    memcpy(pam->file, pam->identifiers, 4);
    for (int i = 0; i < pam->nparams; i++)
    {
        uint8_t *at = pam->file + 4 + 4 * i;
        at[0] = pam->params[i].address & 0xFF;
        at[1] = pam->params[i].address >> 8;
        at[2] = pam->params[i].value & 0xFF;
        at[3] = pam->params[i].value >> 8;
    }
    return 1;
}

/* File to device: the identifiers and the size must be those that upload_file gives. */
int download_file(Pam *pam, int *analysed)
{
    *analysed = 0;
    if (!pam->file || pam->file_size != 4 + 4 * pam->nparams || memcmp(pam->file, pam->identifiers, 4))
    {
        return 0;
    }
    for (int i = 4; i < pam->file_size; i += 4)
    {
        uint16_t address = pam->file[i] | pam->file[i + 1] << 8;
        for (int j = 0; j < pam->nparams; j++)
        {
            if (pam->params[j].address == address)
            {
                pam->params[j].value = pam->file[i + 2] | pam->file[i + 3] << 8;
            }
        }
    }
    *analysed = 1;
    return 1;
}

/* IDico */

uint8_t get_version(Dico *d)
{
    return d->version;
}

uint8_t get_evolution_index(Dico *d)
{
    return d->evolution_index;
}

uint8_t get_PAM_evolution_index(Dico *d)
{
    return d->pam_evolution_index;
}

uint8_t get_number_of_blocks(Dico *d)
{
    return d->nblocks;
}

Block *get_a_block(Dico *d, uint8_t index)
{
    return index < d->nblocks ? &d->blocks[index] : NULL;
}

int release_block(Dico *d, Block *block)
{
    return owns(d->blocks, d->nblocks, sizeof(Block), block);
}

int get_number_of_applicative_functions(Dico *d)
{
    return d->nfunctions;
}

Group *get_DIC_applicative_function(Dico *d, int index)
{
    return index >= 0 && index < d->nfunctions ? &d->functions[index] : NULL;
}

int release_DIC_applicative_function(Dico *d, Group *function)
{
    return owns(d->functions, d->nfunctions, sizeof(Group), function);
}

int get_number_of_families(Dico *d)
{
    return d->nfamilies;
}

Group *get_family(Dico *d, int index)
{
    return index >= 0 && index < d->nfamilies ? &d->families[index] : NULL;
}

int release_family(Dico *d, Group *family)
{
    return owns(d->families, d->nfamilies, sizeof(Group), family);
}

/* IFamily */

uint16_t get_FAM_identifier(Group *family)
{
    return family->identifier;
}

int get_FAM_number_of_parameters(Group *family)
{
    return family->count;
}

int get_FAM_parameter_address_by_index(Group *family, uint16_t *address, int index)
{
    return group_address(family, address, index);
}

int know_FAM_a_parameter(Group *family, uint16_t address)
{
    return group_knows(family, address);
}

/* IApplicativeFunction */

char *get_name(Group *function)
{
    return strdup(function->name);
}

uint16_t get_APF_identifier(Group *function)
{
    return function->identifier;
}

int get_APF_number_of_parameters(Group *function)
{
    return function->count;
}

int get_APF_parameter_address_by_index(Group *function, uint16_t *address, int index)
{
    return group_address(function, address, index);
}

int know_APF_a_parameter(Group *function, uint16_t address)
{
    return group_knows(function, address);
}

/* IDicoBlock */

uint8_t get_DB_evolution_index(Block *block)
{
    return block->evolution_index;
}

uint8_t get_DB_number_of_parameters(Block *block)
{
    return block->count;
}

uint16_t get_first_parameter_logical_address(Block *block)
{
    return block->first_address;
}
