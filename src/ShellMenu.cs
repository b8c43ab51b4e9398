/*
 * Shows the Explorer context menu for files, and performs an Explorer-style right-button drop onto
 * a folder, through the shell's COM interfaces. Both turn paths into absolute PIDLs with Bind,
 * take the parent IShellFolder, and get an IContextMenu or IDataObject from it through
 * GetUIObjectOf using the items' last IDs. While Show's menu is open, the IContextMenu2/3 fields
 * let HandleMessage pass submenu drawing messages to the shell, so the owner window must route its
 * messages there. COM objects, the menu handle and PIDLs are released in finally blocks, on
 * success or on error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Nush
{
    /// <summary>エクスプローラーの右クリックメニューと右ドロップ（シェルの COM）</summary>
    static class ShellMenu
    {
        const int WM_DRAWITEM = 0x2B, WM_MEASUREITEM = 0x2C, WM_INITMENUPOPUP = 0x117, WM_MENUCHAR = 0x120;
        const uint TPM_RETURNCMD = 0x100, TPM_RIGHTBUTTON = 0x2;
        const int CMIC_MASK_UNICODE = 0x4000, CMIC_MASK_PTINVOKE = 0x20000000, SW_SHOWNORMAL = 1;
        const int MK_RBUTTON = 2, DROPEFFECT_ALL = 7;   // コピー・移動・ショートカット
        const int FirstCmd = 1, ERROR_CANCELLED_HR = unchecked((int)0x800704C7);

        // 開いているメニューのサブメニュー（送る・プログラムから開くなど）を描かせる相手。閉じているあいだは null
        static IContextMenu2 menu2;
        static IContextMenu3 menu3;

        /// <summary>files の右クリックメニューを出し、選ばれたコマンドを実行する</summary>
        public static void Show(IWin32Window owner, IList<string> files, Point screen)
        {
            var pidls = new List<IntPtr>();
            IShellFolder folder = null;
            IContextMenu cm = null;
            IntPtr hmenu = IntPtr.Zero;
            try
            {
                // Bind fills the caller's list even if it throws partway, so the finally block
                // frees every PIDL already made.
                folder = Bind(files, pidls);
                Guid iid = typeof(IContextMenu).GUID;
                object o;
                folder.GetUIObjectOf(owner.Handle, pidls.Count, Children(pidls), ref iid, IntPtr.Zero, out o);
                cm = (IContextMenu)o;
                hmenu = CreatePopupMenu();
                // Command IDs run from FirstCmd up to 0x7FFF. A failed HRESULT throws here before
                // the menu is shown.
                Marshal.ThrowExceptionForHR(cm.QueryContextMenu(hmenu, 0, FirstCmd, 0x7FFF, 0));
                menu2 = cm as IContextMenu2;
                menu3 = cm as IContextMenu3;
                // With TPM_RETURNCMD the chosen command ID is returned instead of posted; 0 means
                // the menu closed with no choice.
                int cmd = TrackPopupMenuEx(hmenu, TPM_RETURNCMD | TPM_RIGHTBUTTON, screen.X, screen.Y, owner.Handle, IntPtr.Zero);
                menu2 = null; menu3 = null;
                if (cmd < FirstCmd) return;   // 何も選ばずに閉じた
                // The verb is the command's offset from FirstCmd, placed in both the ANSI and wide
                // fields, which the shell reads as a command index rather than a string; ID 5
                // becomes verb 4. PTINVOKE makes it use ptInvoke as the point.
                var ci = new CMINVOKECOMMANDINFOEX
                {
                    cbSize = Marshal.SizeOf(typeof(CMINVOKECOMMANDINFOEX)),
                    fMask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE,
                    hwnd = owner.Handle,
                    lpVerb = (IntPtr)(cmd - FirstCmd), lpVerbW = (IntPtr)(cmd - FirstCmd),
                    nShow = SW_SHOWNORMAL,
                    ptInvoke = screen
                };
                int hr = cm.InvokeCommand(ref ci);
                // A user cancel inside the invoked command is not an error; any other failure
                // throws.
                if (hr < 0 && hr != ERROR_CANCELLED_HR) Marshal.ThrowExceptionForHR(hr);
            }
            finally
            {
                // Cleared again in case an exception skipped the earlier reset.
                menu2 = null; menu3 = null;
                if (hmenu != IntPtr.Zero) DestroyMenu(hmenu);
                Release(cm); Release(folder);
                foreach (var p in pidls) ILFree(p);
            }
        }

        /// <summary>files を destDir へ右ボタンでドロップする（シェルがコピー・移動・ショートカットのメニューを出す）</summary>
        public static void RightDrop(IWin32Window owner, IList<string> files, string destDir, Point screen)
        {
            var pidls = new List<IntPtr>();
            var dest = new List<IntPtr>();
            IShellFolder folder = null, destParent = null;
            ComTypes.IDataObject data = null;
            IDropTarget target = null;
            try
            {
                folder = Bind(files, pidls);
                Guid iid = typeof(ComTypes.IDataObject).GUID;
                object o;
                folder.GetUIObjectOf(owner.Handle, pidls.Count, Children(pidls), ref iid, IntPtr.Zero, out o);
                data = (ComTypes.IDataObject)o;
                // The destination folder is bound through its own parent, which gives an
                // IDropTarget for the folder itself.
                destParent = Bind(new[] { destDir }, dest);
                iid = typeof(IDropTarget).GUID;
                destParent.GetUIObjectOf(owner.Handle, 1, Children(dest), ref iid, IntPtr.Zero, out o);
                target = (IDropTarget)o;
                var pt = new POINTL { x = screen.X, y = screen.Y };
                // Each call may lower effect to what the target accepts, so it is reset to all
                // effects before the next call. MK_RBUTTON makes the target treat this as a
                // right-button drop.
                int effect = DROPEFFECT_ALL;
                target.DragEnter(data, MK_RBUTTON, pt, ref effect);
                // An effect of 0 means the target refuses the data. DragLeave ends the drag before
                // the error is raised.
                if (effect == 0) { target.DragLeave(); throw new InvalidOperationException("ここへはドロップできません: " + destDir); }
                effect = DROPEFFECT_ALL;
                target.DragOver(MK_RBUTTON, pt, ref effect);
                effect = DROPEFFECT_ALL;
                target.Drop(data, MK_RBUTTON, pt, ref effect);
            }
            finally
            {
                Release(target); Release(data); Release(destParent); Release(folder);
                foreach (var p in pidls) ILFree(p);
                foreach (var p in dest) ILFree(p);
            }
        }

        /// <summary>メニューが開いているあいだ、サブメニューの描画などのメッセージをシェルへ渡す</summary>
        public static bool HandleMessage(ref Message m)
        {
            // Returns false to leave the message to normal processing: when no menu is open, for
            // other messages, or when the shell does not handle it.
            if (menu2 == null) return false;
            if (m.Msg != WM_INITMENUPOPUP && m.Msg != WM_DRAWITEM && m.Msg != WM_MEASUREITEM && m.Msg != WM_MENUCHAR) return false;
            if (menu3 != null)
            {
                IntPtr r;
                // Any nonzero HRESULT, S_FALSE included, counts as unhandled. On success the
                // shell's value becomes the message result.
                if (menu3.HandleMenuMsg2(m.Msg, m.WParam, m.LParam, out r) != 0) return false;
                m.Result = r;
                return true;
            }
            // HandleMenuMsg gives back no result value, so WM_MENUCHAR, which needs one, is left
            // to normal processing.
            if (m.Msg == WM_MENUCHAR || menu2.HandleMenuMsg(m.Msg, m.WParam, m.LParam) != 0) return false;
            m.Result = IntPtr.Zero;
            return true;
        }

        // パスを絶対 PIDL にして pidls へ入れ、1 つ目の親フォルダを返す（同じフォルダの項目である前提）
        static IShellFolder Bind(IList<string> paths, List<IntPtr> pidls)
        {
            foreach (var s in paths)
            {
                // A path that cannot become a PIDL throws FileNotFoundException; PIDLs made before
                // it stay in the caller's list to be freed.
                IntPtr p = ILCreateFromPath(s);
                if (p == IntPtr.Zero) throw new FileNotFoundException("見つかりません: " + s);
                pidls.Add(p);
            }
            Guid iid = typeof(IShellFolder).GUID;
            IShellFolder f; IntPtr last;
            // Only the first path's parent is bound, so all paths must share it and at least one
            // must be given. With PreserveSig off, a failed HRESULT throws.
            SHBindToParent(pidls[0], ref iid, out f, out last);
            return f;
        }

        static IntPtr[] Children(List<IntPtr> pidls)
        {
            var a = new IntPtr[pidls.Count];
            // ILFindLastID points into the absolute PIDL, so these IDs stay valid only until the
            // pidls list is freed.
            for (int i = 0; i < a.Length; i++) a[i] = ILFindLastID(pidls[i]);
            return a;
        }

        /// <summary>
        /// Only real COM objects are released; null and other values are ignored.
        /// </summary>
        static void Release(object o) { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }

        // ---- Win32 / シェルの宣言 ----

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ILCreateFromPathW")]
        static extern IntPtr ILCreateFromPath(string path);
        [DllImport("shell32.dll")] static extern IntPtr ILFindLastID(IntPtr pidl);
        [DllImport("shell32.dll")] static extern void ILFree(IntPtr pidl);
        [DllImport("shell32.dll", PreserveSig = false)]
        static extern void SHBindToParent(IntPtr pidl, ref Guid riid, out IShellFolder ppv, out IntPtr ppidlLast);
        [DllImport("user32.dll")] static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll")] static extern bool DestroyMenu(IntPtr hmenu);
        [DllImport("user32.dll")] static extern int TrackPopupMenuEx(IntPtr hmenu, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm);

        [StructLayout(LayoutKind.Sequential)]
        struct POINTL { public int x, y; }

        /// <summary>
        /// Field order and types follow the Win32 CMINVOKECOMMANDINFOEX layout. cbSize comes from
        /// Marshal.SizeOf so the shell can tell which size of structure it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct CMINVOKECOMMANDINFOEX
        {
            public int cbSize, fMask;
            public IntPtr hwnd, lpVerb, lpParameters, lpDirectory;
            public int nShow, dwHotKey;
            public IntPtr hIcon, lpTitle, lpVerbW, lpParametersW, lpDirectoryW, lpTitleW;
            public Point ptInvoke;
        }

        // 使わないメソッドは順番（vtable の位置）だけ合わせて _n と置く
        [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellFolder
        {
            /// <summary>
            /// Seven placeholders cover the IShellFolder methods before GetUIObjectOf, so it lands
            /// in its own vtable slot.
            /// </summary>
            void _0(); void _1(); void _2(); void _3(); void _4(); void _5(); void _6();
            void GetUIObjectOf(IntPtr hwnd, int cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, ref Guid riid,
                IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        }

        [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IContextMenu
        {
            /// <summary>
            /// Only the first two IContextMenu methods are declared; no later slot is called
            /// through this interface.
            /// </summary>
            [PreserveSig] int QueryContextMenu(IntPtr hmenu, int index, int first, int last, int flags);
            [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX ci);
        }

        [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IContextMenu2
        {
            /// <summary>
            /// The three placeholders stand for the inherited IContextMenu methods, because each
            /// interface declared here repeats its base's slots.
            /// </summary>
            void _0(); void _1(); void _2();
            [PreserveSig] int HandleMenuMsg(int msg, IntPtr w, IntPtr l);
        }

        [ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IContextMenu3
        {
            /// <summary>
            /// Four placeholders: IContextMenu's three methods plus IContextMenu2's HandleMenuMsg.
            /// </summary>
            void _0(); void _1(); void _2(); void _3();
            [PreserveSig] int HandleMenuMsg2(int msg, IntPtr w, IntPtr l, out IntPtr result);
        }

        [ComImport, Guid("00000122-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IDropTarget
        {
            /// <summary>
            /// Declared without PreserveSig, so a failing HRESULT from these calls throws.
            /// </summary>
            void DragEnter(ComTypes.IDataObject data, int keys, POINTL pt, ref int effect);
            void DragOver(int keys, POINTL pt, ref int effect);
            void DragLeave();
            void Drop(ComTypes.IDataObject data, int keys, POINTL pt, ref int effect);
        }
    }
}
