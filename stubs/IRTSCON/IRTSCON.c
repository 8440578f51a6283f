/*
 * Stand-in for IRTSCON.exe, the Easy Controller's driver program (a device's program, native on
 * Windows too): it only stays resident, so that it can be found by its name, stopped and started
 * again. A run installs it as %ProgramFiles%\IRTSCON\IRTSCON.exe (stubs/drive.sh).
 */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
