/*
 * Shows the Windows common item dialog in folder-picking mode and returns the chosen folder as a
 * file-system path. Kies creates the dialog, sets its options, title and button label, and can
 * point it at a start folder built with SHCreateItemFromParsingName. It then shows the dialog and
 * reads the path from the resulting shell item. Cancelling returns null, and so does any
 * exception, which is logged first; the dialog's COM object is released in every case.
 */
using System;
using System.Runtime.InteropServices;

namespace PelraRel
{
    internal static partial class Mapkeuze
    {
        private const uint FOS_NOCHANGEDIR = 0x00000008;
        private const uint FOS_PICKFOLDERS = 0x00000020;
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        private const uint FOS_PATHMUSTEXIST = 0x00000800;
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// The members of this IUnknown-based interface are called by vtable slot, so their order
        /// must match the native interface exactly; reordering or dropping one would call the wrong
        /// method.
        /// </summary>
        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so a cancelled dialog gives a
            /// non-zero value rather than an exception.
            /// </summary>
            [PreserveSig] int Show(IntPtr ouder);
            void SetFileTypes(uint aantal, IntPtr soorten);
            void SetFileTypeIndex(uint i);
            void GetFileTypeIndex(out uint i);
            void Advise(IntPtr luisteraar, out uint koppeling);
            void Unadvise(uint koppeling);
            void SetOptions(uint opties);
            void GetOptions(out uint opties);
            void SetDefaultFolder(IShellItem map);
            void SetFolder(IShellItem map);
            void GetFolder(out IShellItem map);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string naam);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string naam);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string titel);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string tekst);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string tekst);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, int plek);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr filter);
        }

        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr bc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem ouder);
            void GetDisplayName(uint soort, [MarshalAs(UnmanagedType.LPWStr)] out string naam);
            void GetAttributes(uint masker, out uint kenmerken);
            void Compare(IShellItem item, uint hint, out int volgorde);
        }

        /// <summary>
        /// With PreserveSig = false, a failing HRESULT, such as a path that cannot be parsed, is
        /// thrown as an exception.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(
            string pad, IntPtr bc, [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

        /// <summary>De gekozen filesystempad, of null bij annuleren of een fout.</summary>
        public static string Kies(IntPtr ouder, string titel, string begin)
        {
            IFileDialog dialog = null;
            try
            {
                dialog = (IFileDialog)new FileOpenDialog();
                // Combined, the flags are 0x868: pick folders, accept only file-system items,
                // require an existing path, and leave the process's current directory unchanged.
                dialog.SetOptions(FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST | FOS_NOCHANGEDIR);
                dialog.SetTitle(titel);
                dialog.SetOkButtonLabel("Select folder");
                if (!string.IsNullOrEmpty(begin))
                {
                    // A start folder that cannot be resolved is ignored here, so the dialog still
                    // opens at its default location instead of failing.
                    try
                    {
                        var iid = typeof(IShellItem).GUID;
                        IShellItem map;
                        SHCreateItemFromParsingName(begin, IntPtr.Zero, ref iid, out map);
                        dialog.SetFolder(map);
                    }
                    catch (Exception) { }
                }
                if (dialog.Show(ouder) != 0) { return null; }
                IShellItem item;
                dialog.GetResult(out item);
                string pad;
                // SIGDN_FILESYSPATH asks for a plain file-system path rather than a display name.
                item.GetDisplayName(SIGDN_FILESYSPATH, out pad);
                return pad;
            }
            catch (Exception ex)
            {
                Log.Schrijf("mapkeuze: " + ex.GetType().Name + " " + ex.Message);
                return null;
            }
            finally
            {
                if (dialog != null) { Marshal.ReleaseComObject(dialog); }
            }
        }
    }
}
