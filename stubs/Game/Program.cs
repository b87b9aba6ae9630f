// Stand-in for the game that the launcher starts (Bin/MythwarII.exe); the real game is not to be
// had. It prints its working folder and each argument it got, writes the same lines to
// game_started.txt in its working folder, then exits.
using System;
using System.IO;
using System.Linq;

static class Program
{
	static int Main(string[] argv)
	{
		var lines = new[] { Environment.CurrentDirectory }.Concat(argv).ToArray();
		foreach (var line in lines)
			Console.WriteLine(line);
		File.WriteAllLines("game_started.txt", lines);
		return 0;
	}
}
