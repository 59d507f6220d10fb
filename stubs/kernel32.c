/* Stand-in for kernel32.dll's MoveFileEx, which this host lacks. Mono maps "kernel32.dll" to its
   own process, so this library, loaded with LD_PRELOAD, is where the launcher's MoveFileEx is
   found (strings in UTF-16, as CharSet.Unicode passes them). This host keeps no list of files to
   remove at reboot: a path queued so (MOVEFILE_DELAY_UNTIL_REBOOT with no new name) is reported
   on standard error, and TRUE is returned. Nothing else is asked of it. */
#include "utf16.h"

#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4

int MoveFileEx(const uint16_t *existingFileName, const uint16_t *newFileName, int flags)
{
    if (newFileName != NULL || !(flags & MOVEFILE_DELAY_UNTIL_REBOOT))
    {
        return 0;
    }
    fputs("MoveFileEx: queued for removal at reboot: ", stderr);
    write_utf16(stderr, existingFileName);
    fputc('\n', stderr);
    return 1;
}
