/*
 * Stand-in for the two device-notification calls of user32.dll, built as libuser32.so so that
 * Mono finds it for RemovableDiskService. No device events come from it: it only hands out
 * handles and takes them back, as RegisterDeviceNotification and UnregisterDeviceNotification do.
 */
#include <stddef.h>
#include <stdint.h>

#define MAX_HANDLES 4096

static volatile uint8_t live[MAX_HANDLES];   /* live[i] != 0: handle i + 1 was given and not released */
static volatile int next;

/* A new non-zero handle; NULL once all are in use. The filter and flags are not looked at. */
void *RegisterDeviceNotification(void *recipient, void *notificationFilter, uint32_t flags)
{
    (void)recipient;
    (void)notificationFilter;
    (void)flags;
    for (int tries = 0; tries < MAX_HANDLES; tries++) {
        int index = __sync_fetch_and_add(&next, 1) % MAX_HANDLES;
        if (__sync_bool_compare_and_swap(&live[index], 0, 1))
            return (void *)(intptr_t)(index + 1);
    }
    return NULL;
}

/* TRUE for a handle that was given and not yet released, FALSE otherwise. */
int32_t UnregisterDeviceNotification(void *handle)
{
    intptr_t index = (intptr_t)handle - 1;
    if (index < 0 || index >= MAX_HANDLES)
        return 0;
    return __sync_bool_compare_and_swap(&live[index], 1, 0);
}
