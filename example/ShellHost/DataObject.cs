using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ShellHost
{
	/// <summary>
	/// The data object Explorer hands a shell extension: a native COM object whose GetData
	/// answers CF_HDROP with the selected files in an HGLOBAL, which the caller then owns and
	/// releases. Its methods live as long as the process, so an object stays usable for as long as
	/// anyone holds it.
	/// </summary>
	public static class DataObject
	{
		private delegate int QueryInterfaceMethod(IntPtr self, ref Guid iid, out IntPtr ppv);
		private delegate int RefCountMethod(IntPtr self);
		private delegate int GetDataMethod(IntPtr self, IntPtr format, IntPtr medium);

		[DllImport("kernel32")] private static extern uint GlobalAlloc(uint uFlags, UIntPtr dwBytes);
		[DllImport("kernel32")] private static extern IntPtr GlobalLock(uint hMem);

		private static readonly Delegate[] Methods = { new QueryInterfaceMethod(QueryInterface),
			new RefCountMethod(RefCount), new RefCountMethod(RefCount), new GetDataMethod(GetData) };
		private static readonly IntPtr Vtable = MakeVtable();

		/// <summary>
		/// Makes a data object for the files, laid out as a pointer to the vtable and the HDROP.
		/// </summary>
		public static IntPtr Create(string[] files)
		{
			const int DropFilesSize = 20;
			byte[] names = Encoding.Unicode.GetBytes(string.Join("\0", files) + "\0\0");
			uint hDrop = GlobalAlloc(0x0042, (UIntPtr)(DropFilesSize + names.Length));	// GHND
			IntPtr drop = GlobalLock(hDrop);
			Marshal.WriteInt32(drop, 0, DropFilesSize);	// pFiles: the names follow DROPFILES
			Marshal.WriteInt32(drop, 16, 1);	// fWide
			Marshal.Copy(names, 0, drop + DropFilesSize, names.Length);

			IntPtr self = Marshal.AllocHGlobal(2 * IntPtr.Size);
			Marshal.WriteIntPtr(self, Vtable);
			Marshal.WriteIntPtr(self, IntPtr.Size, (IntPtr)hDrop);
			return self;
		}

		private static IntPtr MakeVtable()
		{
			IntPtr vtable = Marshal.AllocHGlobal(Methods.Length * IntPtr.Size);
			for (int i = 0; i < Methods.Length; i++)
				Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(Methods[i]));
			return vtable;
		}

		private static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr ppv)
		{
			const int E_NOINTERFACE = unchecked((int)0x80004002);
			bool known = iid == new Guid("00000000-0000-0000-c000-000000000046")	// IUnknown
				|| iid == new Guid("0000010e-0000-0000-c000-000000000046");	// IDataObject
			ppv = known ? self : IntPtr.Zero;
			return known ? 0 : E_NOINTERFACE;
		}

		private static int RefCount(IntPtr self)
		{
			return 1;
		}

		private static int GetData(IntPtr self, IntPtr format, IntPtr medium)
		{
			const int DV_E_FORMATETC = unchecked((int)0x80040064);
			const int CF_HDROP = 15;
			const int TYMED_HGLOBAL = 1;

			if (Marshal.ReadInt32(format) != CF_HDROP)
				return DV_E_FORMATETC;
			// STGMEDIUM as the handler declares it: tymed, hGlobal, pUnkForRelease.
			Marshal.WriteInt32(medium, 0, TYMED_HGLOBAL);
			Marshal.WriteInt32(medium, 4, Marshal.ReadInt32(self, IntPtr.Size));
			Marshal.WriteInt32(medium, 8, 0);
			return 0;
		}
	}
}
