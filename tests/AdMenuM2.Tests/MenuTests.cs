using System;
using System.IO;
using System.Text;
using System.Threading;
using ShellHost;
using Xunit;

namespace AdMenuM2.Tests
{
	// The handler gets its files as Explorer hands them, through the example's data object.
	public class MenuTests : IDisposable
	{
		private const int E_INVALIDARG = unchecked((int)0x80070057);
		private const int GCS_HELPTEXTW = 5;
		private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		private readonly string[] textFiles;

		public MenuTests()
		{
			// The second starts with a UTF-16 BOM and holds a byte of 7 or less after it.
			textFiles = new[] { NewFile("a.txt", Encoding.ASCII.GetBytes("hello\r\n")), NewFile("b.txt", new byte[] { 0xff, 0xfe, 0x41, 0x00, 0x05, 0x00 }) };
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private string NewFile(string name, byte[] content)
		{
			string path = Path.Combine(folder, name);
			File.WriteAllBytes(path, content);
			return path;
		}

		private static IContextMenu Menu(params string[] files)
		{
			AdMenu handler = new AdMenu();
			Assert.Equal(0, ((IShellExtInit)handler).Initialize(IntPtr.Zero, DataObject.Create(files), 0));
			return handler;
		}

		[Fact]
		public void TextFilesGetTheItemAndItsHelpText()
		{
			IContextMenu menu = Menu(textFiles);
			Assert.Equal(1, menu.QueryContextMenu(1, 0, 1, 0x7fff, 0));
			StringBuilder help = new StringBuilder(256);
			Assert.Equal(0, menu.GetCommandString(0, GCS_HELPTEXTW, 0, help, help.Capacity));
			Assert.Equal("真魚[まな]で開く", help.ToString());
		}

		[Fact]
		public void BinaryFileOrDefaultOnlyFlagGetsNoItem()
		{
			string binary = NewFile("c.bin", new byte[] { 0x4d, 0x5a, 0x90, 0x00, 0x03 });
			Assert.Equal(0, Menu(textFiles[0], binary).QueryContextMenu(1, 0, 1, 0x7fff, 0));
			Assert.Equal(0, Menu(textFiles).QueryContextMenu(1, 0, 1, 0x7fff, 1));
		}

		[Fact]
		public void OpenStartsTheEditorOnEachFile()
		{
			// GetTextEditorPath leaves a path relative to the root here, as in the example.
			Directory.SetCurrentDirectory("/");
			INVOKECOMMANDINFO info = new INVOKECOMMANDINFO();
			Assert.Equal(0, Menu(textFiles).InvokeCommand(ref info));

			// The editor runs on its own: wait for it to log both files.
			string log = Path.Combine(Path.GetDirectoryName(typeof(AdMenu).Assembly.Location), "Mana2.log");
			Func<bool> logged = () => File.Exists(log) && Array.TrueForAll(textFiles, File.ReadAllText(log).Contains);
			for (int wait = 0; wait < 300 && !logged(); wait++)
				Thread.Sleep(100);
			Assert.True(logged());
		}

		[Fact]
		public void OtherCommandsAreInvalid()
		{
			IContextMenu menu = Menu(textFiles);
			Assert.Equal(E_INVALIDARG, menu.GetCommandString(1, GCS_HELPTEXTW, 0, new StringBuilder(256), 256));
			INVOKECOMMANDINFO info = new INVOKECOMMANDINFO();
			info.verb = 1;
			Assert.Equal(E_INVALIDARG, menu.InvokeCommand(ref info));
		}
	}
}
