// Example: plays Explorer's part for the context-menu handler and no more. It finds the
// handlers that the install job registered, hands each the files named on the command line,
// shows the menu item and its help text, and clicks the item.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using AdMenuM2;

namespace ShellHost
{
	static class Program
	{
		static int Main(string[] args)
		{
			// Explorer hands full paths.
			string[] files = Array.ConvertAll(args, Path.GetFullPath);
			// The handler finds the editor by stripping "file:///" from its CodeBase, which here
			// leaves a path relative to the root.
			Directory.SetCurrentDirectory("/");

			int handlers = 0;
			RegistryKey menuHandlers = Registry.ClassesRoot.OpenSubKey(@"*\shellex\ContextMenuHandlers");
			foreach (string name in menuHandlers == null ? new string[0] : menuHandlers.GetSubKeyNames())
			{
				string clsid = (string)menuHandlers.OpenSubKey(name).GetValue("");
				RegistryKey server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32");
				if (server == null)
					continue;
				object handler = Assembly.LoadFrom((string)server.GetValue("CodeBase")).CreateInstance((string)server.GetValue("Class"));
				ShowMenu(handler, files);
				handlers++;
			}
			if (handlers == 0)
				Console.WriteLine("No context-menu handler is registered.");
			return handlers == 0 ? 1 : 0;
		}

		static void ShowMenu(object handler, string[] files)
		{
			const int GCS_HELPTEXTW = 5;

			((IShellExtInit)handler).Initialize(IntPtr.Zero, DataObject.Create(files), 0);
			IContextMenu menu = (IContextMenu)handler;
			if (menu.QueryContextMenu(1, 0, 1, 0x7fff, 0) == 0)
			{
				Console.WriteLine("No menu item was added.");
				return;
			}
			StringBuilder help = new StringBuilder(256);
			menu.GetCommandString(0, GCS_HELPTEXTW, 0, help, help.Capacity);
			Console.WriteLine("Help text: " + help);
			INVOKECOMMANDINFO info = new INVOKECOMMANDINFO();
			info.cbSize = Marshal.SizeOf(info);
			Console.WriteLine("InvokeCommand: " + menu.InvokeCommand(ref info));
		}
	}
}
