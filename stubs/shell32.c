/* Stand-in for Windows' shell32.dll: the one call Setup.cs makes, built as libshell32.so for Mono.
   There is no shell here to tell that associations changed, so it does nothing. */
#include <stdint.h>

void SHChangeNotify(int eventId, int flags, intptr_t item1, intptr_t item2)
{
	(void)eventId; (void)flags; (void)item1; (void)item2;
}
