/*
 * Stand-in for the Torlavik native library (grdlic.dll), the dongle and the
 * license distribution server, none of which can be had here.
 * It holds no license and no dongle, and its license server refuses every
 * request and contacts nothing: nothing here grants a license.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { OK = 0, INVALID_PARAMETER = 1, NOT_FOUND = 2, SERVER_REFUSED = 3, INVALID_SIGNATURE = 4 };

uint32_t GrdGetApiVersion(uint32_t *major, uint32_t *minor)
{
    *major = 1;
    *minor = 0;
    return *major;
}

/* The list of licenses it holds, which is empty. */
int GrdGetLicenseInfo(const void *visibility, const void *codes, char **licenses)
{
    *licenses = strdup("[]");
    return OK;
}

int GrdFree(void *p)
{
    free(p);
    return OK;
}

/* No dongle is attached. */
int GrdLedBlink(uint32_t dongleId) { return NOT_FOUND; }
int GrdSetDriverType(const void *codes, uint32_t dongleId, uint32_t driverType) { return NOT_FOUND; }

/* It holds no license for any feature, so it gives out no handle. */
int GrdFeatureLogin(const void *visibility, const void *codes, uint32_t featureNumber, uint32_t *handle)
{
    return NOT_FOUND;
}

/* Every handle is one it never gave out: nothing is written. */
int GrdFeatureLogout(uint32_t handle) { return INVALID_PARAMETER; }
int GrdFeatureCheck(uint32_t handle, int keySize, const void *key) { return INVALID_PARAMETER; }
int GrdFeatureGetInfo(uint32_t handle, char **info) { return INVALID_PARAMETER; }
int GrdFeatureEncrypt(uint32_t handle, int size, void *data, int mode, void *iv, int ivSize) { return INVALID_PARAMETER; }
int GrdFeatureDecrypt(uint32_t handle, int size, void *data, int mode, void *iv, int ivSize) { return INVALID_PARAMETER; }
int GrdFeatureSign(uint32_t handle, int size, const void *data, int signSize, void *sign) { return INVALID_PARAMETER; }
int GrdFeatureGetTimeLimit(uint32_t handle, int64_t *remaining) { return INVALID_PARAMETER; }
int GrdGetRealTime(uint32_t handle, int64_t *realTime) { return INVALID_PARAMETER; }
int GrdFeatureGetMaxConcurrentResource(uint32_t handle, uint32_t *value) { return INVALID_PARAMETER; }
int GrdFeatureGetRunCounter(uint32_t handle, uint32_t *value) { return INVALID_PARAMETER; }
int GrdMemoryRead(uint32_t handle, uint32_t memoryId, uint32_t password, int size, uint32_t offset, void *data)
{
    return INVALID_PARAMETER;
}
int GrdMemoryWrite(uint32_t handle, uint32_t memoryId, uint32_t password, int mode, int size, uint32_t offset,
                   const void *data)
{
    return INVALID_PARAMETER;
}

/* It knows no key that signed anything. */
int GrdVerifyDigest(int keySize, const void *key, int dataSize, const void *data, int signSize, const void *sign)
{
    if (keySize <= 0 || dataSize <= 0 || signSize <= 0)
        return INVALID_PARAMETER;
    return INVALID_SIGNATURE;
}

static int IsSerialChar(char c)
{
    return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
}

/* Groups of ASCII letters and digits joined by single hyphens. */
int GrdLicenseCheckSerialNumberFormat(const char *serialNumber)
{
    const char *p = serialNumber;
    do {
        if (!IsSerialChar(*p))
            return INVALID_PARAMETER;
        while (IsSerialChar(*p))
            ++p;
    } while (*p++ == '-');
    return p[-1] == '\0' ? OK : INVALID_PARAMETER;
}

/* The license server: it ignores host and port, contacts nothing and refuses. */
int GrdLicenseActivate(const char *serialNumber, const char *host, uint32_t port, const void *customer,
                       uint32_t *licenseId)
{
    if (GrdLicenseCheckSerialNumberFormat(serialNumber) != OK)
        return INVALID_PARAMETER;
    return SERVER_REFUSED;
}

int GrdLicenseSendActivationRequest(const char *serialNumber, const void *customer, const void *request,
                                    int requestSize, const char *host, uint32_t port, char **response,
                                    uint32_t *size)
{
    if (GrdLicenseCheckSerialNumberFormat(serialNumber) != OK || requestSize <= 0)
        return INVALID_PARAMETER;
    return SERVER_REFUSED;
}

int GrdLicenseSendUpdateRequest(const void *request, int requestSize, const char *host, uint32_t port,
                                char **response, uint32_t *size)
{
    if (requestSize <= 0)
        return INVALID_PARAMETER;
    return SERVER_REFUSED;
}

/* No leased license is installed. */
int GrdLicenseUpdate(uint32_t licenseId, const char *host, uint32_t port) { return NOT_FOUND; }
int GrdLicenseCheckUpdateIsAvailable(uint32_t licenseId, const char *host, uint32_t port) { return NOT_FOUND; }
int GrdLicenseCheckIsNotBanned(uint32_t licenseId, const char *host, uint32_t port) { return NOT_FOUND; }
int GrdLicenseRemove(uint32_t licenseId) { return NOT_FOUND; }
int GrdLicenseCreateUpdateRequest(uint32_t licenseId, char **request, uint32_t *size) { return NOT_FOUND; }

/* A request naming this computer. */
int GrdLicenseCreateActivationRequest(char **request, uint32_t *size)
{
    char host[256] = "";
    gethostname(host, sizeof host - 1);
    *size = (uint32_t)asprintf(request, "activation request: host=%s", host);
    return OK;
}

/* No license server signed any response. */
int GrdLicenseInstall(const void *response, int size)
{
    if (size <= 0)
        return INVALID_PARAMETER;
    return INVALID_SIGNATURE;
}
