/*
 * Checks AdMenu.UpdateRegister against the registry: passing false installs, which must put the
 * CLSID as the default value of the handler key and a server CodeBase ending in AdMenuM2.exe;
 * passing true uninstalls, which must remove the handler key.
 */
using Microsoft.Win32;
using Xunit;

namespace AdMenuM2.Tests
{
	// Each test puts the registration back as it found it.
	public class RegisterTests
	{
		private const string Guid = "{02FDBAE5-4E93-465A-9E4E-3E08B651CF97}";
		private const string HandlerKey = @"*\shellex\ContextMenuHandlers\" + Guid;

		private static bool Installed()
		{
			return Registry.ClassesRoot.OpenSubKey(HandlerKey) != null;
		}

		[Fact]
		public void InstallRegistersTheHandlerAndItsServer()
		{
			bool wasInstalled = Installed();
			try
			{
				Assert.True(AdMenu.UpdateRegister(false));
				Assert.Equal(Guid, Registry.ClassesRoot.OpenSubKey(HandlerKey).GetValue(""));
				string codeBase = (string)Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Guid + @"\InprocServer32").GetValue("CodeBase");
				Assert.EndsWith("/AdMenuM2.exe", codeBase);
			}
			finally
			{
				// Passing true uninstalls, so a handler that was absent before the test is removed
				// again, and one that was present is reinstalled.
				AdMenu.UpdateRegister(!wasInstalled);
			}
		}

		[Fact]
		public void UninstallRemovesTheHandler()
		{
			bool wasInstalled = Installed();
			try
			{
				// Installs first, so the uninstall below has a handler to remove.
				AdMenu.UpdateRegister(false);
				Assert.True(AdMenu.UpdateRegister(true));
				Assert.False(Installed());
			}
			finally
			{
				AdMenu.UpdateRegister(!wasInstalled);
			}
		}
	}
}
