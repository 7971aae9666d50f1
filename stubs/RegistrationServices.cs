// Stand-in for the COM registration that .NET does on Windows, compiled into AdMenuM2.exe
// only elsewhere, where Mono's RegistrationServices throws NotImplementedException. It
// writes the CLSID keys into Mono's registry and runs the classes' register functions.
using System.Reflection;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
	internal class RegistrationServices
	{
		public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
		{
			bool registered = false;
			foreach (Type type in ComClasses(assembly))
			{
				using (RegistryKey server = Registry.ClassesRoot.CreateSubKey(ClsidKey(type) + @"\InprocServer32"))
				{
					server.SetValue("Class", type.FullName);
					server.SetValue("Assembly", assembly.FullName);
					if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
						server.SetValue("CodeBase", assembly.CodeBase);
				}
				CallMarked(type, typeof(ComRegisterFunctionAttribute));
				registered = true;
			}
			return registered;
		}

		public bool UnregisterAssembly(Assembly assembly)
		{
			bool found = false;
			foreach (Type type in ComClasses(assembly))
			{
				CallMarked(type, typeof(ComUnregisterFunctionAttribute));
				Registry.ClassesRoot.DeleteSubKeyTree(ClsidKey(type), false);
				found = true;
			}
			return found;
		}

		// The public classes marked ComVisible(true) that carry a Guid attribute.
		private static Type[] ComClasses(Assembly assembly)
		{
			return Array.FindAll(assembly.GetTypes(), type => type.IsClass && type.IsPublic
				&& type.IsDefined(typeof(GuidAttribute), false)
				&& Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute)) is ComVisibleAttribute visible && visible.Value);
		}

		private static string ClsidKey(Type type)
		{
			return @"CLSID\" + type.GUID.ToString("B").ToUpper();
		}

		// Calls the class's static method that carries the attribute with the name of its key.
		private static void CallMarked(Type type, Type attribute)
		{
			foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				if (method.IsDefined(attribute, false))
					method.Invoke(null, new object[] { @"HKEY_CLASSES_ROOT\" + ClsidKey(type) });
		}
	}
}
