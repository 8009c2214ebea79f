/* Stand-in for Windows' Wintrust.dll, built as libWintrust.so. WinVerifyTrust checks the
   Authenticode signature of the file named in WINTRUST_DATA with Debian's osslsigncode, trusting
   the roots in the file that the environment setting WINTRUST_CAFILE names. */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

#define WTD_STATEACTION_CLOSE 2
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004

extern char **environ;

typedef struct
{
    uint32_t cbStruct;
    char *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct
{
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

uint32_t WinVerifyTrust(void *hWnd, void *pgActionID, WINTRUST_DATA *data)
{
    if (data->dwStateAction == WTD_STATEACTION_CLOSE)
    {
        return 0;
    }
    char *ca = getenv("WINTRUST_CAFILE");
    char *argv[] = { "osslsigncode", "verify", "-in", data->pFile->pcwszFilePath, ca ? "-CAfile" : NULL, ca, NULL };
    posix_spawn_file_actions_t quiet;
    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&quiet, 1, 2);
    pid_t pid;
    int status = 0;
    int failed = posix_spawnp(&pid, "osslsigncode", &quiet, NULL, argv, environ) != 0
        || waitpid(pid, &status, 0) != pid || !WIFEXITED(status) || WEXITSTATUS(status) != 0;
    posix_spawn_file_actions_destroy(&quiet);
    return failed ? TRUST_E_SUBJECT_NOT_TRUSTED : 0;
}
