/*
 * Stand-in for user32's SendInput, so that DesktopInput runs on a machine without Windows. Built as
 * libuser32.so for Mono to find; it writes one line per event to the file that USER32_LOG names
 * ("mouse X Y DATA FLAGS" or "key VK FLAGS") and returns how many events it was given.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } mouse_input;
typedef struct { uint16_t key, scan; uint32_t flags, time; uintptr_t extra; } keyboard_input;
typedef struct { uint32_t type; union { mouse_input mouse; keyboard_input keyboard; } u; } input;

uint32_t SendInput(uint32_t count, const input *inputs, int size)
{
    const char *name = getenv("USER32_LOG");
    FILE *log = name ? fopen(name, "a") : NULL;
    if (!log || size != (int)sizeof(input)) { if (log) fclose(log); return 0; }
    for (uint32_t i = 0; i < count; i++)
        if (inputs[i].type == 0) fprintf(log, "mouse %d %d %d %u\n", inputs[i].u.mouse.x, inputs[i].u.mouse.y, (int32_t)inputs[i].u.mouse.data, inputs[i].u.mouse.flags);
        else fprintf(log, "key %u %u\n", inputs[i].u.keyboard.key, inputs[i].u.keyboard.flags);
    fclose(log);
    return count;
}
