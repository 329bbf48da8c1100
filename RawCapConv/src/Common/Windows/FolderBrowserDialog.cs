/*
 * A WPF CommonDialog that lets the user pick a folder through the shell's SHBrowseForFolder
 * dialog. RunDialog, run by the base class's ShowDialog, turns RootFolder into a root item list
 * and fills a BROWSEINFO from Description and ShowNewFolderButton. It then shows the modal dialog,
 * whose callback preselects the current SelectedPath when the dialog opens. On OK the chosen item
 * is converted to a file system path and stored in SelectedPath; on cancel SelectedPath keeps its
 * old value.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Common.Windows
{
	public class FolderBrowserDialog : CommonDialog
	{
		//===========================================================================
		// Private fields
		//===========================================================================
		string m_Description;
		Environment.SpecialFolder  m_RootFolder;
		string m_SelectedPath;
		bool m_ShowNewFolderButton;

		//===========================================================================
		// Windows stuff to use with P/Invoke
		//===========================================================================
		[StructLayout(LayoutKind.Sequential)]
		private struct BROWSEINFO
		{
			public IntPtr hwndOwner;
			public IntPtr pidlRoot;
			/// <summary>
			/// Points at a buffer owned by the caller, which the shell fills with the display name
			/// of the selected item.
			/// </summary>
			public IntPtr pszDisplayName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string lpszTitle;
			public uint ulFlags;
			/// <summary>
			/// Marshaled as a function pointer. The delegate stays reachable through bi for the
			/// whole synchronous SHBrowseForFolder call.
			/// </summary>
			public BrowseCallbackProc lpfn;
			public IntPtr lParam;
			public int  iImage;
		}

		private delegate int BrowseCallbackProc (
			IntPtr hwnd,
			uint uMsg,
			IntPtr lParam,
			IntPtr lpData
			);

		// flags
		private const uint BIF_RETURNONLYFSDIRS		= 0x00000001;
		private const uint BIF_DONTGOBELOWDOMAIN	= 0x00000002;
		private const uint BIF_STATUSTEXT			= 0x00000004;
		private const uint BIF_RETURNFSANCESTORS    = 0x00000008;
		private const uint BIF_EDITBOX				= 0x00000010;
		private const uint BIF_VALIDATE				= 0x00000020;
		private const uint BIF_NEWDIALOGSTYLE		= 0x00000040;
		private const uint BIF_USENEWUI				= 0x00000050;
		private const uint BIF_BROWSEINCLUDEURLS	= 0x00000080;
		private const uint BIF_UAHINT				= 0x00000100;
		private const uint BIF_NONEWFOLDERBUTTON	= 0x00000200;
		private const uint BIF_NOTRANSLATETARGETS   = 0x00000400;
		private const uint BIF_BROWSEFORCOMPUTER	= 0x00001000;
		private const uint BIF_BROWSEFORPRINTER		= 0x00002000;
		private const uint BIF_BROWSEINCLUDEFILES	= 0x00004000;
		private const uint BIF_SHAREABLE			= 0x00008000;

		// message from browser
		private const uint WM_USER = 0x0400;

		// notification from browser
		private const uint BFFM_INITIALIZED	= 1;
		private const uint BFFM_SELCHANGED	= 2;
		private const uint BFFM_VALIDATEFAILEDA	= 3;
		private const uint BFFM_VALIDATEFAILEDW	= 4;
		private const uint BFFM_IUNKNOWN	= 5;

		// messages to browser
		private const uint BFFM_SETSTATUSTEXTA		= (WM_USER + 100);
		private const uint BFFM_ENABLEOK			= (WM_USER + 101);
		private const uint BFFM_SETSELECTIONA		= (WM_USER + 102);
		private const uint BFFM_SETSELECTIONW		= (WM_USER + 103);
		private const uint BFFM_SETSTATUSTEXTW		= (WM_USER + 104);
		private const uint BFFM_SETOKTEXT			= (WM_USER + 105);
		private const uint BFFM_SETEXPANDED			= (WM_USER + 106);

		private const string user32 = "user32.dll";
		private const string shell32 = "shell32.dll";

		// calls
		[DllImport(user32)]
		static extern int SendMessage(
			IntPtr hWnd,
			uint msg,
			IntPtr wparam,
			IntPtr lparam );

		[DllImport(user32, CharSet=CharSet.Auto)]
		static extern int SendMessage(
			IntPtr hWnd,
			uint msg,
			IntPtr wparam,
			string lparam );
			
		[DllImport(shell32, CharSet=CharSet.Auto)]
		static extern IntPtr SHBrowseForFolder( ref BROWSEINFO bi );

		[DllImport(shell32, CharSet=CharSet.Auto)]
		static extern bool SHGetPathFromIDList( IntPtr pidl, StringBuilder pszPath );

		[DllImport(shell32, CharSet=CharSet.Auto)]
		static extern IntPtr SHSimpleIDListFromPath(string pszPath);

		[DllImport(shell32)]
		static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, int nFolder, out IntPtr ppidl);
		
		//===========================================================================
		// Constructor
		//===========================================================================
		public FolderBrowserDialog()
		{
			// Reset holds all the defaults, so a new dialog starts rooted at the desktop, with
			// empty text and the New Folder button shown.
			Reset();
		}

		//===========================================================================
		// Methods
		//===========================================================================
        /// <summary>
        /// 将组件属性设置为默认值
        /// </summary>
        public override void Reset()
		{
			RootFolder = Environment.SpecialFolder.Desktop;
			Description = "";
			SelectedPath = "";
			ShowNewFolderButton = true;
		}

        /// <summary>
        /// 当在派生类中被重写时，通过指定窗口句柄作为所有者窗口来指定将所有模式对话框都使用的 Win32 函数。
        /// </summary>
        /// <param name="hwndOwner">Win32函数进行调用的对话框所属的句柄</param>
        /// <returns>如果成功调用该对话框，则为 true；否则为 false。</returns>
        protected override bool RunDialog(IntPtr hwndOwner)
		{
            // A 4096-byte buffer for the display name. The finally block frees it whatever the
            // outcome.
            IntPtr mem = Marshal.AllocCoTaskMem(4096);
			try
			{
				// SpecialFolder values are the shell's CSIDL numbers; on failure the root stays
				// zero, the desktop.
				IntPtr pidlRoot = IntPtr.Zero;
				SHGetSpecialFolderLocation(hwndOwner, (int)m_RootFolder, out pidlRoot);

				// Construct a BROWSEINFO
				BROWSEINFO bi = new BROWSEINFO();
				bi.hwndOwner = hwndOwner;
				bi.pidlRoot  = pidlRoot;
				bi.pszDisplayName = mem; // Return display name of item selected.
				bi.lpszTitle = m_Description; // text to go in the banner over the tree.
				// Flags to control the appearance of the dialog.
				if (m_ShowNewFolderButton)
				{
					// The new dialog style gives a resizable dialog with a New Folder button, and
					// adding BIF_NONEWFOLDERBUTTON removes that button.
					bi.ulFlags = BIF_RETURNFSANCESTORS | BIF_NEWDIALOGSTYLE; 
				}
				else
				{
                    bi.ulFlags = (BIF_RETURNFSANCESTORS | BIF_NEWDIALOGSTYLE) | BIF_NONEWFOLDERBUTTON;
				}
				bi.lpfn = new BrowseCallbackProc(CallbackProc);
				bi.lParam = IntPtr.Zero;
				bi.iImage = 0;
				
				// Show the dialog
				IntPtr pidlRet = SHBrowseForFolder(ref bi);
				// The root list is no longer needed once the dialog closes. The item list the
				// dialog returns is freed separately below.
				Marshal.FreeCoTaskMem(pidlRoot);
				if (pidlRet != IntPtr.Zero)
				{
					// Get the name of the folder and put it in the descriptor.
					StringBuilder strPath = new StringBuilder(65536);
					SHGetPathFromIDList(pidlRet, strPath);
					// Written straight to the field. A later ShowDialog preselects this path
					// through the callback.
					m_SelectedPath = strPath.ToString();

					// Free the PIDL returned by SHBrowseForFolder.
					Marshal.FreeCoTaskMem(pidlRet);
					// Returning true makes the base class report the dialog as accepted.
					return true;
				}
				// A null item list means the user cancelled, and SelectedPath is left unchanged.
				return false;
			}
			finally 
			{
				Marshal.FreeCoTaskMem(mem);
			}
		}

        /// <summary>
        /// 获取或设置要在对话框顶部显示的说明文本
        /// </summary>
		[Localizable(true)]
		public string Description
		{
			get {return m_Description;}
			set {m_Description = value;}
		}

        /// <summary>
        /// 浏览的根文件夹
        /// </summary>
		[Localizable(false)]
		public Environment.SpecialFolder RootFolder
		{
			get {return m_RootFolder;}
			set {m_RootFolder = value;}
		}

        /// <summary>
        /// 获取或设置用户选定的路径
        /// </summary>
		[Localizable(true)]
		public string SelectedPath
		{
			get {return m_SelectedPath;}
			set {m_SelectedPath = value;}
		}

        /// <summary>
        /// 对话框中是否包含“新建文件夹”按钮
        /// </summary>
		[Localizable(false)]
		public bool ShowNewFolderButton
		{
			get {return m_ShowNewFolderButton;}
			set {m_ShowNewFolderButton = value;}
		}

		//===========================================================================
		// Browser dialog's callback function
		//	Just initializes the dialog box to what the user selected last time.
		//===========================================================================

		private int CallbackProc(
			IntPtr hwnd,
			uint uMsg,
			IntPtr lParam,
			IntPtr lpData)
		{
			// Other notifications, such as selection changes, are ignored.
			if (uMsg == BFFM_INITIALIZED)
			{
				// A wParam of 1 tells the dialog that lParam is a path string rather than an item
				// list. The W message matches the Unicode string that CharSet.Auto passes on
				// Windows NT-based systems.
				SendMessage(hwnd, BFFM_SETSELECTIONW, (IntPtr)1,m_SelectedPath); 
			}
			return 0;
		}
	}
}
