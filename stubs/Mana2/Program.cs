// Stand-in for the editor Mana2.exe, which is another program: for each path it is given,
// it reads the file, appends the path to Mana2.log beside itself and prints the file's text.
using System;
using System.IO;

namespace Mana2
{
	static class Program
	{
		static void Main(string[] args)
		{
			string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mana2.log");
			foreach (string path in args)
			{
				string text = File.ReadAllText(path);
				File.AppendAllText(log, path + Environment.NewLine);
				Console.WriteLine(text);
			}
		}
	}
}
