/*
 * Stand-in for the Windows advapi32 registry functions on Mono/Linux (there is no advapi32 there).
 * Built to bin/libadvapi32stub.so by stubs/kernel32/kernel32.csproj; bin/JetBrains.Platform.Util.dll.config
 * maps "advapi32.dll" to it.
 * Holds only the functions 027's RegistryEx calls through 041's Advapi32Dll declarations. The registry here holds
 * no keys and takes none, as on a machine where nothing was ever installed: opening a key or reading a value gives
 * ERROR_FILE_NOT_FOUND (which the callers take as "not there"), creating a key or writing a value gives
 * ERROR_ACCESS_DENIED, closing gives ERROR_SUCCESS. No key handle is ever made.
 */
#include <stdint.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5

int RegOpenKeyExW(void *hKey, const uint16_t *lpSubKey, uint32_t ulOptions, uint32_t samDesired, void **phkResult)
{
  if (phkResult) *phkResult = 0;
  return ERROR_FILE_NOT_FOUND;
}

int RegQueryValueExW(void *hKey, const uint16_t *lpValueName, uint32_t *lpReserved, uint32_t *lpType, uint8_t *lpData, uint32_t *lpcbData)
{
  return ERROR_FILE_NOT_FOUND;
}

int RegDeleteValueW(void *hKey, const uint16_t *lpValueName)
{
  return ERROR_FILE_NOT_FOUND;
}

int RegCreateKeyExW(void *hKey, const uint16_t *lpSubKey, uint32_t Reserved, uint16_t *lpClass, uint32_t dwOptions,
                    uint32_t samDesired, void *lpSecurityAttributes, void **phkResult, uint32_t *lpdwDisposition)
{
  if (phkResult) *phkResult = 0;
  return ERROR_ACCESS_DENIED;
}

int RegSetValueExW(void *hKey, const uint16_t *lpValueName, uint32_t Reserved, uint32_t dwType, const uint8_t *lpData, uint32_t cbData)
{
  return ERROR_ACCESS_DENIED;
}

int RegCloseKey(void *hKey)
{
  return ERROR_SUCCESS;
}
