// Stand-in for the game client CLIENT.EXE, which the project cannot ship. It plays one session by
// appending a line to player.dat in its working folder (creating it when absent), then exits.
using System;
using System.IO;

static class Client
{
    static void Main() { File.AppendAllText("player.dat", "Session played " + DateTime.UtcNow.ToString("o") + Environment.NewLine); }
}
