/*
 * Adds one item to the shell context menu for files, and opens each selected file in an editor
 * executable found beside this assembly. The shell first calls IShellExtInit.Initialize, which
 * reads the selected paths from the data object into FList. QueryContextMenu then inserts the item
 * only when every path in FList passes a check on its first 32 bytes, and InvokeCommand starts the
 * editor once per path. RegisterServer and UnregisterServer write and remove the handler's
 * registry entries; RegistrationServices runs them when UpdateRegister is called by the
 * registration tool.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;

namespace AdMenuM2
{
	//
	// メソッドのオーバーライド処理
     //
	[ComImport, Guid("000214e4-0000-0000-c000-000000000046"),	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IContextMenu
	{
		[PreserveSig] int QueryContextMenu(int hmenu, int iMenu, int idCmdFirst, int idCmdLast, int uFlags);
		[PreserveSig] int InvokeCommand(ref INVOKECOMMANDINFO pici);
		[PreserveSig] int GetCommandString(int idcmd, int uflags, int reserved, StringBuilder commandstring,	int cch);
	}

	/// <summary>
	/// Fields are laid out in order to match the shell's invocation block. verb carries a command
	/// offset in its low word, or, when its high word is nonzero, a pointer to a verb string.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
	public struct INVOKECOMMANDINFO
	{
		public int cbSize;
		public int fMask;
		public int wnd;
		public int verb;
		[MarshalAs(UnmanagedType.LPStr)] public string parameters;
		[MarshalAs(UnmanagedType.LPStr)] public string directory;
		public int Show;
		public int HotKey;
		public int hIcon;
	}

	[ComImport, Guid("000214e8-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IShellExtInit
	{
		[PreserveSig] int Initialize(IntPtr pidlFolder, IntPtr lpdobj, int hKeyProgID);
	}

	//
	// 関数の宣言
	//
    [Guid("02FDBAE5-4E93-465A-9E4E-3E08B651CF97"), ComVisible(true)]
	public class AdMenu : IContextMenu, IShellExtInit
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct FORMATETC
		{
			public uint cfFormat;
			public uint ptd;
			public uint dwAspect;
			public int lindex;
			public uint tymed;
		}
		[StructLayout(LayoutKind.Sequential)]
		private struct STGMEDIUM
		{
			public uint tymed;
			public uint hGlobal;
			public uint pUnkForRelease;
		}
		[ComImport, Guid("0000010e-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IDataObject
		{
			[PreserveSig] int GetData(ref FORMATETC a, ref STGMEDIUM sm);
			[PreserveSig] void GetDataHere(int a, ref STGMEDIUM sm);
			[PreserveSig] int QueryGetData(int a);
			[PreserveSig] int GetCanonicalFormatEtc(int a, ref int b);
			[PreserveSig] int SetData(int a, int b, int c);
			[PreserveSig] int EnumFormatEtc(uint a, ref object b);
			[PreserveSig] int DAdvise(int a, uint b, object c, ref uint d);
			[PreserveSig] int DUnadvise(uint a);
			[PreserveSig] int EnumDAdvise(ref object a);
		};
		[DllImport("shell32", CharSet=CharSet.Unicode)] private static extern uint DragQueryFile(uint hDrop, uint iFile, [Out] StringBuilder lpszFile, int cch);
		[DllImport("ole32")]   private static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);
		[DllImport("user32")]  private static extern bool InsertMenu(int hMenu, int uPosition, uint uFlags, int uIDNewItem, string lpNewItem);
		/// <summary>
		/// This must match the Guid attribute on the class, because the registry entries name the
		/// handler by this string.
		/// </summary>
		private static string GuidString { get { return "{02FDBAE5-4E93-465A-9E4E-3E08B651CF97}";}}

		/// <summary>
		/// The key under HKEY_LOCAL_MACHINE where RegisterServer approves the handler and
		/// UnregisterServer withdraws that approval.
		/// </summary>
		private const string ApprovedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";

		/// <summary>
		/// Holds the paths chosen in Explorer. Initialize fills it, and the menu check and
		/// InvokeCommand read it; it stays empty until Initialize succeeds.
		/// </summary>
		private string [] FList = new string[0];

		//
		// IContextMenuインタフェース関係
		//
		int IContextMenu.QueryContextMenu(int hmenu, int iMenu, int idCmdFirst, int idCmdLast, int uFlags)
		{
			const int CMF_EXPLORE     = 0x00000004;

			// The item is added for a normal menu (the low four flag bits are all zero) or when
			// CMF_EXPLORE is set; other requests get no item.
			if (((uFlags & 0xf) == 0)||((uFlags & CMF_EXPLORE) != 0))
			{
				// With an empty FList this check passes, so the item also appears when Initialize
				// found no files.
				if (GetAllHeaderIsText())
				{
					//静的リンクできないので、Win32APIを利用
					InsertMenu(hmenu, iMenu, 0x00000400, idCmdFirst, "真魚[まな]で開く(&M)...");
					// Returns the count of items added, which is one.
					return 1;
				}
			}
			return (0);
		}

		int IContextMenu.InvokeCommand(ref INVOKECOMMANDINFO pici)
		{
			const int E_INVALIDARG    = unchecked((int)0x80070057);
			const int E_FAIL          = unchecked((int)0x80004005);
			const int CMD_ID = 0;

			try
			{
				// A nonzero high word means verb points to a verb string rather than holding an
				// offset; this handler does not support that form.
				if ((pici.verb >> 16) == 0)
				{
					if ((pici.verb & 0xffff) == CMD_ID)
					{
						ProcessStartInfo psi = new ProcessStartInfo();
						// If no editor is found this path is empty, Process.Start throws, and the
						// catch turns that into E_FAIL.
						psi.FileName = GetTextEditorPath();

						for(int c=0;c<FList.Length;c++)
						{
							psi.Arguments = "\"" + FList[c] +"\"";
							// Starts one editor process per file, in order, and waits for each to
							// become idle before starting the next.
							using(Process p = Process.Start(psi)) p.WaitForInputIdle();
						}
						return (0);
					}
					return (E_INVALIDARG);
				}
				return (E_FAIL);
			}
			catch
			{
			}
			return (E_FAIL);
		}

		int IContextMenu.GetCommandString(int idcmd, int uflags, int reserved, StringBuilder commandstring, int cch)
		{
			const int E_INVALIDARG    = unchecked((int)0x80070057);
			const int GCS_HELPTEXTW   = 0x00000005;
			const int CMD_ID = 0;

			if (idcmd == CMD_ID){
				// Only the Unicode help-text request fills commandstring; other flag values return
				// success with nothing appended.
				switch(uflags){
					case GCS_HELPTEXTW:
						commandstring.Append("真魚[まな]で開く");
						break;
				}
				return(0);
			}
			return (E_INVALIDARG);
		}

		//
		// IShellExtInitインタフェース関係
		//
		int IShellExtInit.Initialize(IntPtr pidlFolder, IntPtr lpdobj, int hKeyProgID)
		{
			try
			{
				if (lpdobj!=IntPtr.Zero)
				{
					IDataObject dataObject = (IDataObject) Marshal.GetObjectForIUnknown(lpdobj);

					//FORMATETCクラス のデータ生成
					FORMATETC fe = new FORMATETC();
					// Asks for the dropped-file list (CF_HDROP), as content and all pieces, in a
					// global memory handle, which is the form DragQueryFile reads.
					fe.cfFormat = 15;
					fe.ptd = 0;
					fe.dwAspect = 1;
					fe.lindex=-1;
					fe.tymed= 1;

					STGMEDIUM st = new STGMEDIUM();

					//DataObject から STGMEDIUM形式で取得する
					dataObject.GetData(ref fe, ref st);
					uint hDrop = st.hGlobal;
					// Passing uint.MaxValue as the index makes DragQueryFile return the number of
					// files instead of copying a name.
					uint nFiles = DragQueryFile(hDrop, uint.MaxValue, null, 0);

					FList = new string[nFiles];
					for (uint i = 0; i < nFiles; i++)
					{
						StringBuilder sb = new StringBuilder(1024);
						DragQueryFile(hDrop, i, sb, sb.Capacity + 1);
						FList[i] = sb.ToString();
					}
					// This frees the HDROP, which GetData handed over to this handler.
					ReleaseStgMedium(ref st);
				}
			}
			catch
			{
				// Any failure leaves an empty list, so InvokeCommand then starts nothing.
				FList = new string[0];
			}
			return 0;
		}
		// 拡張シェル登録
		[ComRegisterFunction()]
		private static void RegisterServer(string o)
		{
			//注意:なんか間違うと、ログオンできなくなります
			//contextMenuHandlerの登録
			try
			{
				RegistryKey BaseKey;
				RegistryKey OurKey;

				BaseKey=Registry.ClassesRoot;
				// Registering under the * class attaches the handler to every file type; the
				// default value names the CLSID.
				OurKey=BaseKey.CreateSubKey(@"*\shellex\ContextMenuHandlers\"+GuidString);
				OurKey.SetValue("", GuidString);
				OurKey.Close();

				BaseKey=Registry.LocalMachine;
				// Opens the approval list under HKEY_LOCAL_MACHINE for writing. Without rights to
				// it, the exception ends registration after the first key has been written, and
				// the exception is swallowed.
				OurKey=BaseKey.OpenSubKey(ApprovedKey, true);
				OurKey.SetValue(GuidString, "Context Menu Shell Extension For Mana2.xx");
				OurKey.Close();
			}
			catch
			{
			}
		}

		// 拡張シェルを解除
		[ComUnregisterFunction()]
		private static void UnregisterServer(string o)
		{
			try
			{
				RegistryKey BaseKey;
				RegistryKey OurKey;
				BaseKey = Registry.ClassesRoot;
				OurKey = BaseKey.OpenSubKey(@"*\shellex\ContextMenuHandlers\"+GuidString);
				if( OurKey != null )
				{
					// The key is deleted only if it exists, so unregistering twice does not throw
					// here.
					BaseKey.DeleteSubKey(@"*\shellex\ContextMenuHandlers\"+GuidString);
					OurKey.Close();
				}

				// The approval value that RegisterServer wrote. Any failure here is swallowed.
				OurKey = Registry.LocalMachine.OpenSubKey(ApprovedKey, true);
				// Passing false means a missing value is not treated as an error.
				OurKey.DeleteValue(GuidString, false);
				OurKey.Close();
			}
			catch
			{
			}
		}

		// regasmで記述できないので、自前で用意する。
		public static bool UpdateRegister(bool unregister)
		{
			try
			{
				Assembly aAdMenu = Assembly.GetExecutingAssembly();
				RegistrationServices rServices = new RegistrationServices();

				if(!unregister)
				{
					// SetCodeBase records the assembly's file location, so COM loads it from its
					// own folder; GetTextEditorPath searches that same folder.
					return rServices.RegisterAssembly(aAdMenu, AssemblyRegistrationFlags.SetCodeBase);
				}
				return rServices.UnregisterAssembly(aAdMenu);
			}
			catch
			{
				// Any exception, such as one caused by lacking registry rights, yields false.
				return false;
			}
		}

		// "ファイル共有禁止ソフト"による妨害を回避して起動
		private FileStream GetOpenStream(string fileName)
		{
			FileMode		mode = FileMode.Open;
			FileAccess		access = FileAccess.Read;
			FileShare		share = FileShare.Read;

			try
			{
				return new FileStream(fileName, mode, access, share);
			}
			catch
			{
				// sharing violation
			}

			// The second attempt also lets other processes hold the file open for writing, so a
			// file already opened by another program can still be read.
			share |= FileShare.ReadWrite;
			try
			{
				return new FileStream(fileName, mode, access, share);
			}
			catch
			{
				// ignore errors
			}

			// Returns null when both attempts fail; GetHeaderIsText treats that as not text.
			return null;
		}

		private bool GetHeaderIsText(string pathName)
		{
			FileStream	fs	= GetOpenStream(pathName);

			try
			{
				// Reads at most the first 32 bytes. An empty file reads none, skips both checks
				// and counts as text.
				long	l	= Math.Min(fs.Length, 32);
				byte[]	b	= new byte[l];
				fs.Read(b, 0, (int)l);
				if(l >= 2)
				{	//タイプの頭2バイトを足して509以上はUTF-16
					// The byte pairs FF FE and FE FF both sum to 509, so a file starting with
					// either pair is accepted, even if later bytes are zero.
					if(b[0] + b[1] >= 0x1FD) return true;
				}
				for(int n=0; n<l; n++)
				{	//7以下はバイナリ(C0目ごすやグラフィック)
					// Any byte from 0 to 7 marks the file as binary; for example, a single zero
					// byte anywhere in the first 32 bytes makes it fail.
					if(b[n] <= 7) return false;
				}
				return true;
			}
			catch
			{
				// A file that cannot be opened leaves fs null; the resulting exception lands here,
				// and the file counts as not text.
				return false;
			}
			finally
			{
				if(fs != null)fs.Close();
			}
		}

		//選択されたすべてのファイルがテキストファイルかどうかをチェック
		private bool GetAllHeaderIsText()
		{
			for(int c=0;c<this.FList.Length;c++)
			{
				// Stops at the first file that fails, so one binary file in the selection hides
				// the item.
				if(!GetHeaderIsText(FList[c])) return false;
			}
			return true;
		}

		private string GetTextEditorPath()
		{
			try
			{
				string strDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase.Replace("file:///", ""));
				// If there is no match, the index throws, and the method returns an empty path.
				return Directory.GetFiles(strDir, "Mana2.exe")[0];
			}
			catch
			{
			}
			return "";
		}

		public AdMenu()
		{
		}
	}
}
