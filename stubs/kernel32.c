/*
 * Stand-in for a SCSI device behind kernel32's CreateFile and DeviceIoControl, built as
 * libkernel32.so so that Mono finds it for RemovableDiskService's DeviceInfo. It answers the
 * INQUIRY commands that DeviceInfo sends through IOCTL_SCSI_PASS_THROUGH_DIRECT.
 *
 * CreateFile("\\.\<folder>") opens the device that these files in <folder> describe, each file's
 * whole content being the value:
 *   vendor   the vendor (required; 8 characters at most are sent)
 *   product  the product (required; 16 characters at most are sent)
 *   serial   the serial number (optional; 251 bytes at most)
 *   xml      the device XML (optional), sent in pieces of 251 bytes on vendor pages 0xC1, 0xC2, ...
 * Any other path, or a folder without vendor and product, gives INVALID_HANDLE_VALUE.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INVALID_HANDLE_VALUE          ((void *)(intptr_t)-1)
#define IOCTL_SCSI_PASS_THROUGH_DIRECT 0x0004d014
#define SCSI_INQUIRY                  0x12
#define VITAL_PAGE_DATA_MAX           251   /* 255 bytes at most, less the 4-byte page header */
#define FIRST_XML_PAGE                0xC1

/* The layout that DeviceInfo's SCSI_PASS_THROUGH_DIRECT marshals to. */
typedef struct {
    uint16_t Length;
    uint8_t ScsiStatus, PathId, TargetId, Lun, CdbLength, SenseInfoLength, DataIn;
    uint32_t DataTransferLength;
    uint32_t TimeOutValue;
    void *DataBuffer;
    uint32_t SenseInfoOffset;
    uint8_t Cdb[16];
} ScsiPassThroughDirect;

typedef struct {
    char vendor[8];
    char product[16];
    char serial[VITAL_PAGE_DATA_MAX];
    size_t serialLength;
    char *xml;
    size_t xmlLength;
} Device;

/* The whole content of folder/name (NULL when it can't be read), its length in *length. */
static char *LoadFile(const char *folder, const char *name, size_t *length)
{
    char path[4096];
    snprintf(path, sizeof(path), "%s/%s", folder, name);
    FILE *file = fopen(path, "rb");
    if (file == NULL)
        return NULL;
    char *content = NULL;
    size_t size = 0;
    char chunk[4096];
    size_t read;
    while ((read = fread(chunk, 1, sizeof(chunk), file)) > 0) {
        char *grown = realloc(content, size + read + 1);
        if (grown == NULL) {
            free(content);
            fclose(file);
            return NULL;
        }
        content = grown;
        memcpy(content + size, chunk, read);
        size += read;
    }
    fclose(file);
    if (content == NULL)
        content = calloc(1, 1);
    *length = size;
    return content;
}

/* Copies value into a field of the given size, padded with spaces as INQUIRY data is. */
static void SetField(char *field, size_t size, const char *value, size_t length)
{
    memset(field, ' ', size);
    memcpy(field, value, length < size ? length : size);
}

void *CreateFile(const char *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
    uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    (void)desiredAccess;
    (void)shareMode;
    (void)securityAttributes;
    (void)creationDisposition;
    (void)flagsAndAttributes;
    (void)templateFile;
    if (fileName == NULL || strncmp(fileName, "\\\\.\\", 4) != 0) {
        errno = ENOENT;
        return INVALID_HANDLE_VALUE;
    }
    const char *folder = fileName + 4;
    size_t vendorLength, productLength, serialLength = 0;
    char *vendor = LoadFile(folder, "vendor", &vendorLength);
    char *product = LoadFile(folder, "product", &productLength);
    char *serial = LoadFile(folder, "serial", &serialLength);
    Device *device = calloc(1, sizeof(Device));
    if (vendor == NULL || product == NULL || device == NULL) {
        free(vendor);
        free(product);
        free(serial);
        free(device);
        errno = ENOENT;
        return INVALID_HANDLE_VALUE;
    }
    SetField(device->vendor, sizeof(device->vendor), vendor, vendorLength);
    SetField(device->product, sizeof(device->product), product, productLength);
    device->serialLength = serialLength < sizeof(device->serial) ? serialLength : sizeof(device->serial);
    if (serial != NULL)
        memcpy(device->serial, serial, device->serialLength);
    device->xml = LoadFile(folder, "xml", &device->xmlLength);
    free(vendor);
    free(product);
    free(serial);
    /* The handle is the device's address: Mono closes it with its own io-layer, which does not
     * know it, so the device is never freed. */
    return device;
}

/* Fills response with the INQUIRY data asked for; its length, or -1 for a page not served. */
static int Inquire(const Device *device, int vitalPage, uint8_t pageCode, uint8_t *response)
{
    memset(response, 0, 255);
    if (!vitalPage) {
        if (pageCode != 0)
            return -1;
        response[1] = 0x80;   /* removable medium */
        response[2] = 0x05;   /* SPC-3 */
        response[3] = 0x02;   /* response data format */
        response[4] = 31;     /* additional length: 36 bytes in all */
        memcpy(response + 8, device->vendor, sizeof(device->vendor));
        memcpy(response + 16, device->product, sizeof(device->product));
        memset(response + 32, ' ', 4);
        return 36;
    }
    size_t xmlPages = (device->xmlLength + VITAL_PAGE_DATA_MAX - 1) / VITAL_PAGE_DATA_MAX;
    size_t length;
    response[1] = pageCode;
    if (pageCode == 0x80) {
        length = device->serialLength;
        memcpy(response + 4, device->serial, length);
    } else if (pageCode == 0xC0 && xmlPages <= 0xFF - FIRST_XML_PAGE + 1) {
        length = xmlPages;
        for (size_t i = 0; i < xmlPages; i++)
            response[4 + i] = (uint8_t)(FIRST_XML_PAGE + i);
    } else if (pageCode >= FIRST_XML_PAGE && (size_t)(pageCode - FIRST_XML_PAGE) < xmlPages) {
        size_t offset = (size_t)(pageCode - FIRST_XML_PAGE) * VITAL_PAGE_DATA_MAX;
        length = device->xmlLength - offset < VITAL_PAGE_DATA_MAX ? device->xmlLength - offset : VITAL_PAGE_DATA_MAX;
        memcpy(response + 4, device->xml + offset, length);
    } else {
        return -1;
    }
    response[3] = (uint8_t)length;
    return (int)(4 + length);
}

int32_t DeviceIoControl(void *device, uint32_t ioControlCode, ScsiPassThroughDirect *inBuffer, int32_t inBufferSize,
    ScsiPassThroughDirect *outBuffer, int32_t outBufferSize, uint32_t *bytesReturned, void *overlapped)
{
    (void)overlapped;
    uint8_t response[255];
    int length;
    if (device == NULL || device == INVALID_HANDLE_VALUE || ioControlCode != IOCTL_SCSI_PASS_THROUGH_DIRECT
        || inBuffer == NULL || inBufferSize < (int32_t)sizeof(ScsiPassThroughDirect)
        || inBuffer->Cdb[0] != SCSI_INQUIRY
        || (length = Inquire(device, inBuffer->Cdb[1] & 1, inBuffer->Cdb[2], response)) < 0) {
        errno = EINVAL;
        return 0;
    }
    uint32_t transferred = (uint32_t)length;
    if (transferred > inBuffer->Cdb[4])
        transferred = inBuffer->Cdb[4];
    if (transferred > inBuffer->DataTransferLength)
        transferred = inBuffer->DataTransferLength;
    memcpy(inBuffer->DataBuffer, response, transferred);
    if (outBuffer != NULL && outBufferSize >= (int32_t)sizeof(ScsiPassThroughDirect)) {
        *outBuffer = *inBuffer;
        outBuffer->ScsiStatus = 0;
        outBuffer->DataTransferLength = transferred;
    }
    if (bytesReturned != NULL)
        *bytesReturned = sizeof(ScsiPassThroughDirect);
    return 1;
}
