/* Stand-in for Windows' Native Wifi API (wlanapi.dll), built as libwlanapi.so for Mono.
 * It exports only the calls that XPNetwork's WifiManager makes, with the same structures, and
 * keeps the Wi-Fi state in the text file named by XPNETWORK_WIFI_STATE (see wifi-state.example):
 *   adapter=yes|no, radio=on|off, connected=SSID, and one "network=SIGNAL profile|none SSID" each.
 * Switching the radio and connecting rewrite that file. With no file it answers as Windows does
 * when its WLAN service is not running. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NOT_FOUND 1168
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_INVALID_PARAMETER 87
#define MAX_NETWORKS 64

typedef uint16_t WCHAR;
typedef struct { uint8_t bytes[16]; } GUID;
typedef struct { uint32_t count, index; struct { GUID guid; WCHAR description[256]; int32_t state; } items[]; } INTERFACE_LIST;
typedef struct { uint32_t phy_index, software, hardware; } PHY_RADIO_STATE;
typedef struct { uint32_t count; PHY_RADIO_STATE phys[64]; } RADIO_STATE;
typedef struct {
    WCHAR profile[256]; uint32_t ssid_length; uint8_t ssid[32]; int32_t bss_type; uint32_t bssids;
    int32_t connectable, not_connectable_reason; uint32_t phy_types_count; int32_t phy_types[8];
    int32_t more_phy_types; uint32_t signal; int32_t security, auth, cipher; uint32_t flags, reserved;
} AVAILABLE_NETWORK;
typedef struct { uint32_t count, index; AVAILABLE_NETWORK items[]; } NETWORK_LIST;
typedef struct { int32_t mode; const WCHAR *profile; void *ssid, *bssids; int32_t bss_type; uint32_t flags; } CONNECTION_PARAMETERS;

typedef struct { char ssid[33]; int signal, profile; } NETWORK;
typedef struct { int adapter, radio, count; char connected[33]; NETWORK networks[MAX_NETWORKS]; } STATE;

static int load(STATE *state) {
    const char *path = getenv("XPNETWORK_WIFI_STATE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256];
    memset(state, 0, sizeof *state);
    if (!file) return 0;
    while (fgets(line, sizeof line, file)) {
        char value[256];
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "adapter=%255s", value) == 1) state->adapter = !strcmp(value, "yes");
        else if (sscanf(line, "radio=%255s", value) == 1) state->radio = !strcmp(value, "on");
        else if (!strncmp(line, "connected=", 10)) snprintf(state->connected, 33, "%s", line + 10);
        else if (!strncmp(line, "network=", 8) && state->count < MAX_NETWORKS) {
            NETWORK *network = &state->networks[state->count];
            int used = 0;
            if (sscanf(line + 8, "%d %255s %n", &network->signal, value, &used) < 2 || !used) continue;
            network->profile = !strcmp(value, "profile");
            snprintf(network->ssid, 33, "%s", line + 8 + used);
            state->count++;
        }
    }
    fclose(file);
    return 1;
}

static void save(const STATE *state) {
    FILE *file = fopen(getenv("XPNETWORK_WIFI_STATE"), "w");
    if (!file) return;
    fprintf(file, "adapter=%s\nradio=%s\nconnected=%s\n", state->adapter ? "yes" : "no", state->radio ? "on" : "off", state->connected);
    for (int i = 0; i < state->count; i++)
        fprintf(file, "network=%d %s %s\n", state->networks[i].signal, state->networks[i].profile ? "profile" : "none", state->networks[i].ssid);
    fclose(file);
}

static void to_wide(WCHAR *target, const char *source) {
    while ((*target++ = (uint8_t)*source++)) {}
}

int WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **handle) {
    STATE state;
    if (!load(&state)) return ERROR_SERVICE_NOT_ACTIVE;
    *negotiated = 2;
    *handle = (void *)1;
    return 0;
}

int WlanCloseHandle(void *handle, void *reserved) { return 0; }

void WlanFreeMemory(void *memory) { free(memory); }

int WlanEnumInterfaces(void *handle, void *reserved, INTERFACE_LIST **list) {
    STATE state;
    if (!load(&state)) return ERROR_SERVICE_NOT_ACTIVE;
    *list = calloc(1, sizeof(INTERFACE_LIST) + sizeof((*list)->items[0]));
    (*list)->count = state.adapter ? 1 : 0;
    (*list)->items[0].guid.bytes[0] = 1;
    to_wide((*list)->items[0].description, "Stand-in Wireless Adapter");
    return 0;
}

int WlanQueryInterface(void *handle, const GUID *guid, int opcode, void *reserved, uint32_t *size, void **data, int *type) {
    STATE state;
    RADIO_STATE *radio;
    if (!load(&state)) return ERROR_SERVICE_NOT_ACTIVE;
    if (opcode != 4) return ERROR_INVALID_PARAMETER;
    radio = calloc(1, sizeof *radio);
    radio->count = 1;
    radio->phys[0].software = state.radio ? 1 : 2;
    radio->phys[0].hardware = 1;
    *size = sizeof *radio;
    *data = radio;
    return 0;
}

int WlanSetInterface(void *handle, const GUID *guid, int opcode, uint32_t size, const PHY_RADIO_STATE *data, void *reserved) {
    STATE state;
    if (!load(&state)) return ERROR_SERVICE_NOT_ACTIVE;
    if (opcode != 4 || size < sizeof *data) return ERROR_INVALID_PARAMETER;
    state.radio = data->software == 1;
    if (!state.radio) state.connected[0] = 0;
    save(&state);
    return 0;
}

int WlanGetAvailableNetworkList(void *handle, const GUID *guid, uint32_t flags, void *reserved, NETWORK_LIST **list) {
    STATE state;
    if (!load(&state)) return ERROR_SERVICE_NOT_ACTIVE;
    if (!state.radio) state.count = 0;
    *list = calloc(1, sizeof(NETWORK_LIST) + state.count * sizeof(AVAILABLE_NETWORK));
    (*list)->count = state.count;
    for (int i = 0; i < state.count; i++) {
        AVAILABLE_NETWORK *item = &(*list)->items[i];
        const NETWORK *network = &state.networks[i];
        if (network->profile) to_wide(item->profile, network->ssid);
        item->ssid_length = strlen(network->ssid);
        memcpy(item->ssid, network->ssid, item->ssid_length);
        item->bss_type = 1;
        item->bssids = 1;
        item->connectable = 1;
        item->signal = network->signal;
        item->flags = (!strcmp(network->ssid, state.connected) ? 1 : 0) | (network->profile ? 2 : 0);
    }
    return 0;
}

int WlanConnect(void *handle, const GUID *guid, const CONNECTION_PARAMETERS *parameters, void *reserved) {
    STATE state;
    char profile[33] = "";
    if (!load(&state)) return ERROR_SERVICE_NOT_ACTIVE;
    for (int i = 0; i < 32 && parameters->profile && parameters->profile[i]; i++) profile[i] = (char)parameters->profile[i];
    for (int i = 0; state.radio && i < state.count; i++) {
        if (state.networks[i].profile && !strcmp(state.networks[i].ssid, profile)) {
            strcpy(state.connected, profile);
            save(&state);
            return 0;
        }
    }
    return ERROR_NOT_FOUND;
}
