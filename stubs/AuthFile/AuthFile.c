/*
 * Stand-in for the native AuthFile.dll (not in the repository, served by no registry): the check
 * of a downloaded package's Authenticode signature that UpdateProcess.VerifyAuthCode calls.
 * Plain C for Windows; built with the mingw-w64 cross compiler (see README.md).
 */
#include <windows.h>
#include <wintrust.h>
#include <softpub.h>
#include <wchar.h>

/*
 * TRUE only when the file's Authenticode signature verifies (no UI) and the name of the signer
 * certificate equals the subject; FALSE for anything else, such as an unsigned or missing file or
 * another signer.
 */
__declspec(dllexport) BOOL WINAPI AF_VerifyAuthenticode(LPCWSTR filePath, LPCWSTR subject)
{
    GUID action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
    WINTRUST_FILE_INFO fileInfo;
    WINTRUST_DATA trustData;
    BOOL verified = FALSE;

    if (filePath == NULL || subject == NULL)
    {
        return FALSE;
    }

    ZeroMemory(&fileInfo, sizeof(fileInfo));
    fileInfo.cbStruct = sizeof(fileInfo);
    fileInfo.pcwszFilePath = filePath;

    ZeroMemory(&trustData, sizeof(trustData));
    trustData.cbStruct = sizeof(trustData);
    trustData.dwUIChoice = WTD_UI_NONE;
    trustData.fdwRevocationChecks = WTD_REVOKE_NONE;
    trustData.dwUnionChoice = WTD_CHOICE_FILE;
    trustData.pFile = &fileInfo;
    trustData.dwStateAction = WTD_STATEACTION_VERIFY;

    if (WinVerifyTrust((HWND)INVALID_HANDLE_VALUE, &action, &trustData) == ERROR_SUCCESS)
    {
        CRYPT_PROVIDER_DATA *provData = WTHelperProvDataFromStateData(trustData.hWVTStateData);
        CRYPT_PROVIDER_SGNR *signer = provData ? WTHelperGetProvSignerFromChain(provData, 0, FALSE, 0) : NULL;
        CRYPT_PROVIDER_CERT *cert = signer ? WTHelperGetProvCertFromChain(signer, 0) : NULL;
        if (cert != NULL && cert->pCert != NULL)
        {
            WCHAR name[256];
            if (CertGetNameStringW(cert->pCert, CERT_NAME_SIMPLE_DISPLAY_TYPE, 0, NULL, name, 256) > 1)
            {
                verified = (wcscmp(name, subject) == 0);
            }
        }
    }

    /* Frees the state that the verify left. */
    trustData.dwStateAction = WTD_STATEACTION_CLOSE;
    WinVerifyTrust((HWND)INVALID_HANDLE_VALUE, &action, &trustData);
    return verified;
}
