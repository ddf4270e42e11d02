/* Stand-in for the one function of Steam's steam_api64 library that SteamRoom calls: it frees a
 * message that the managed Steamworks stand-in allocated, its data first. */
#include <stdlib.h>

struct message { void *data; int size; };

void SteamAPI_SteamNetworkingMessage_t_Release(struct message *message)
{
    free(message->data);
    free(message);
}
