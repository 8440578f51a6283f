/*
 * Stand-in for TVnetAdapter.dll, the audio adapter of a device's SDK, with only the two entry
 * points that ecvolume calls. It keeps the output devices, each with its master volume (0..100)
 * and mute (0/1), in the state file TVnetAdapter.state of the current folder (the caller's core
 * folder), one device a line: "name<TAB>volume<TAB>mute". Without the file there is one device,
 * "Speakers", at 50 and not muted. So separate presses see one device.
 *
 * GetAttribute("Audio.OutDeviceList", "") writes the names separated by '\' and returns their
 * count; "Audio.OutDeviceMasterVolume" and "Audio.OutDeviceMasterMute" with a device index write
 * the value and return 0. Configure(key, "index:value") sets one and returns 0. Any error: -1.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STATE_FILE "TVnetAdapter.state"
#define MAX_DEVICES 16

struct device { char name[128]; int volume; int mute; };

static int load(struct device *dev)
{
    FILE *f = fopen(STATE_FILE, "r");
    int n = 0;
    if (f == NULL) {
        strcpy(dev[0].name, "Speakers");
        dev[0].volume = 50;
        dev[0].mute = 0;
        return 1;
    }
    while (n < MAX_DEVICES && fscanf(f, "%127[^\t\n]\t%d\t%d\n", dev[n].name, &dev[n].volume, &dev[n].mute) == 3) n++;
    fclose(f);
    return n;
}

/* Written beside and renamed over, so that a reader never sees half a file. */
static int save(const struct device *dev, int n)
{
    FILE *f = fopen(STATE_FILE ".new", "w");
    int i;
    if (f == NULL) return -1;
    for (i = 0; i < n; i++) fprintf(f, "%s\t%d\t%d\n", dev[i].name, dev[i].volume, dev[i].mute);
    if (fclose(f) != 0) return -1;
    return rename(STATE_FILE ".new", STATE_FILE) == 0 ? 0 : -1;
}

static int device_index(const char *param, int n)
{
    char *end;
    long i = strtol(param, &end, 10);
    return (end != param && (*end == '\0' || *end == ':') && i >= 0 && i < n) ? (int)i : -1;
}

int GetAttribute(const char *key, const char *param, char *buffer, int buffer_len)
{
    struct device dev[MAX_DEVICES];
    int n = load(dev), i, len = 0;

    if (buffer == NULL || buffer_len <= 0) return -1;
    if (strcmp(key, "Audio.OutDeviceList") == 0) {
        buffer[0] = '\0';
        for (i = 0; i < n && len < buffer_len; i++) len += snprintf(buffer + len, buffer_len - len, "%s%s", i ? "\\" : "", dev[i].name);
        return len < buffer_len ? n : -1;
    }
    i = device_index(param, n);
    if (i < 0) return -1;
    if (strcmp(key, "Audio.OutDeviceMasterVolume") == 0) return snprintf(buffer, buffer_len, "%d", dev[i].volume) < buffer_len ? 0 : -1;
    if (strcmp(key, "Audio.OutDeviceMasterMute") == 0) return snprintf(buffer, buffer_len, "%d", dev[i].mute) < buffer_len ? 0 : -1;
    return -1;
}

int Configure(const char *key, const char *param)
{
    struct device dev[MAX_DEVICES];
    int n = load(dev), i = device_index(param, n);
    const char *colon = strchr(param, ':');
    char *end;
    long value;

    if (i < 0 || colon == NULL) return -1;
    value = strtol(colon + 1, &end, 10);
    if (end == colon + 1 || *end != '\0') return -1;
    if (strcmp(key, "Audio.OutDeviceMasterVolume") == 0 && value >= 0 && value <= 100) dev[i].volume = (int)value;
    else if (strcmp(key, "Audio.OutDeviceMasterMute") == 0 && (value == 0 || value == 1)) dev[i].mute = (int)value;
    else return -1;
    return save(dev, n);
}
