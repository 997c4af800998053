/* Stands in for Windows' Authenticode check, WinVerifyTrust in wintrust.dll (mapped by the world's
 * $HOME/.mono/config). Returns 0 when `osslsigncode verify -CAfile <world CA> -in <file>` succeeds,
 * else TRUST_E_NOSIGNATURE; WTD_STATEACTION_CLOSE returns 0. Layouts match src/SignatureVerifier.cs.
 * Built by world.sh: gcc -shared -fPIC -DWORLD_CA='"<DIR>/ca.pem"' -o <DIR>/libwintrust.so wintrust.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath; /* UTF-16 (LPWStr) */
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pInfoUnion;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

#define WTD_STATEACTION_CLOSE 2
#define TRUST_E_NOSIGNATURE ((int)0x800B0100)

/* Appends s to the shell command in single quotes. */
static void quote(char *out, const char *s)
{
    out += strlen(out);
    *out++ = '\'';
    for (; *s; s++) {
        if (*s == '\'') { memcpy(out, "'\\''", 4); out += 4; }
        else *out++ = *s;
    }
    *out++ = '\'';
    *out = 0;
}

int WinVerifyTrust(void *hwnd, void *pgActionID, WINTRUST_DATA *data)
{
    (void)hwnd; (void)pgActionID;
    if (data->dwStateAction == WTD_STATEACTION_CLOSE) return 0;
    if (!data->pInfoUnion || !data->pInfoUnion->pcwszFilePath) return TRUST_E_NOSIGNATURE;

    /* UTF-16 -> UTF-8 */
    const uint16_t *w = data->pInfoUnion->pcwszFilePath;
    size_t n = 0;
    while (w[n]) n++;
    char *path = malloc(4 * n + 1), *p = path;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;

    /* The result is read from the pipe, not from waitpid, which Mono's SIGCHLD handling may win. */
    char *cmd = malloc(16 * n + strlen(WORLD_CA) * 4 + 128);
    strcpy(cmd, "osslsigncode verify -CAfile ");
    quote(cmd, WORLD_CA);
    strcat(cmd, " -in ");
    quote(cmd, path);
    strcat(cmd, " >/dev/null 2>&1; echo $?");
    int status = -1;
    FILE *f = popen(cmd, "r");
    if (f) {
        if (fscanf(f, "%d", &status) != 1) status = -1;
        pclose(f);
    }
    free(cmd);
    free(path);
    return status == 0 ? 0 : TRUST_E_NOSIGNATURE;
}
