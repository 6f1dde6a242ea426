// Stand-in for Toad, the program that the add-in launches: it only reports how it was started.
using System;
using System.IO;

static class Program
{
	static int Main(string[] args)
	{
		string line = String.Join(" ", args);
		Console.WriteLine("Toad stand-in started: " + line);
		File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Toad.log"), line + Environment.NewLine);
		return 0;
	}
}
