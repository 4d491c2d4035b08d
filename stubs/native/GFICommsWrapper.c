/* Stand-in for GFICommsWrapper.dll, the SMS sender: instead of sending through an SMS service, it
   writes "SMS <numbers>: <text> (config <path>, key <registry key>)" to the outbox (outbox.h). The
   strings come as UTF-8. Returns a 4-byte BOOL: 1 on success, 0 for no number. */
#include "outbox.h"

int SendSmsMessage(const char *numbers, const char *text, const char *configFilePath, const char *regKey)
{
    if (numbers == NULL || numbers[0] == 0)
        return 0;
    FILE *out = outbox_open();
    if (out == NULL)
        return 0;
    fprintf(out, "SMS %s: %s (config %s, key %s)\n", numbers, text ? text : "",
            configFilePath ? configFilePath : "", regKey ? regKey : "");
    outbox_close(out);
    return 1;
}
