/* Stand-in for rcsm.exe, the program that TormeTor starts; that program is not part of this project.
 * It appends one line to rcsm.log in its working folder (its arguments, the folder and its pid),
 * then waits until it is ended. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char dir[4096];
    FILE *log = fopen("rcsm.log", "a");
    if (!log) return 1;
    fputs("args:", log);
    for (int i = 1; i < argc; i++) fprintf(log, " %s", argv[i]);
    fprintf(log, " dir: %s pid: %d\n", getcwd(dir, sizeof dir) ? dir : "?", (int)getpid());
    fclose(log);
    for (;;) pause();
}
