// Stand-in for the Microsoft Visual C++ Runtime installer (VC_redist.x64.exe)
// that the launcher embeds and runs before the game. It installs nothing: for
// "/install" it says so and exits 0, as the real one does when it succeeds.
using System;
using System.Linq;

static class VcRedist
{
    static int Main(string[] args)
    {
        if (!args.Contains("/install", StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine("VC++ runtime stand-in: usage: /install [/passive] [/norestart]");
            return 1;
        }
        Console.WriteLine("VC++ runtime stand-in: " + string.Join(" ", args) + ": nothing installed (not Windows)");
        return 0;
    }
}
