/* Stand-in for the game client MiniA.exe, which can't be had here. It writes the folder it was
   started in and its arguments to minia.log in that folder, one a line, then stays open until it
   is closed. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char folder[4096];
    FILE *log = fopen("minia.log", "w");
    if (!log || !getcwd(folder, sizeof folder)) return 1;
    fprintf(log, "%s\n", folder);
    for (int i = 1; i < argc; i++) fprintf(log, "%s\n", argv[i]);
    fclose(log);
    pause();
    return 0;
}
