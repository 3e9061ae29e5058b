// Stand-in for the EvtaNix game (EvtaNix.exe): the launcher's PLAY starts it.
// It appends its command line (-BSTicket, -BSServer, -BSApi, display mode,
// resolution) to launched.txt in its working folder and exits.
using System;
using System.IO;

static class Game
{
    static int Main()
    {
        File.AppendAllText("launched.txt", Environment.CommandLine + Environment.NewLine);
        return 0;
    }
}
