/*
 * Shows the Windows common open, save and folder dialogs through COM and returns the chosen file
 * system path, or null on cancel. The three public pickers differ only in which dialog class they
 * create and the flags they pass to Show. Show adds its own flags, the title, the parsed filter
 * and a starting name, then runs the dialog modally on the calling thread. Message shows a
 * blocking message box with no owner window.
 */
using System.Runtime.InteropServices;

namespace TuffyLauncher;

/// <summary>
/// The Windows common item dialogs (<c>IFileOpenDialog</c> / <c>IFileSaveDialog</c>) through COM,
/// plus a plain message box.
/// </summary>
internal static partial class NativeDialogs
{
    private const uint FOS_OVERWRITEPROMPT = 0x2;
    private const uint FOS_NOCHANGEDIR = 0x8;
    private const uint FOS_PICKFOLDERS = 0x20;
    private const uint FOS_FORCEFILESYSTEM = 0x40;
    private const uint FOS_PATHMUSTEXIST = 0x800;
    private const uint FOS_FILEMUSTEXIST = 0x1000;
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    private const int HRESULT_CANCELLED = unchecked((int)0x800704C7);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    public static string? OpenFile(string title, string filter)
        => Show(open: true, title, filter, null, FOS_FILEMUSTEXIST | FOS_PATHMUSTEXIST);

    public static string? OpenFolder(string title) => Show(true, title, null, null, FOS_PICKFOLDERS | FOS_PATHMUSTEXIST);

    public static string? SaveFile(string title, string filter, string name)
        => Show(false, title, filter, name, FOS_OVERWRITEPROMPT | FOS_PATHMUSTEXIST);

    public static void Message(string text, string caption) => MessageBoxW(0, text, caption, 0x10);

    /// <summary>
    /// Shows the dialog modally on the calling thread. The filter is "Name|Spec|Name|Spec";
    /// a save dialog takes its default extension from the first spec. Cancel returns null.
    /// </summary>
    private static string? Show(bool open, string title, string? filter, string? name, uint options)
    {
        // Both dialog objects are driven through the shared IFileDialog interface, and the outer
        // finally releases whichever one was made.
        var dialog = open ? (IFileDialog)new FileOpenDialogCom() : (IFileDialog)new FileSaveDialogCom();
        try
        {
            dialog.GetOptions(out var current);
            // The dialog's own default flags are kept and ORed with the caller's; results are
            // limited to file system items, and the process working directory is left unchanged.
            dialog.SetOptions(current | options | FOS_FORCEFILESYSTEM | FOS_NOCHANGEDIR);
            if (!string.IsNullOrEmpty(title)) dialog.SetTitle(title);

            if (!string.IsNullOrEmpty(filter))
            {
                var parts = filter.Split('|');
                // Names and specs come in pairs, and an unpaired trailing name is dropped:
                // "A|*.a|B" yields one spec.
                var specs = new FilterSpec[parts.Length / 2];
                for (var i = 0; i < specs.Length; i++)
                    specs[i] = new FilterSpec { Name = parts[2 * i], Spec = parts[2 * i + 1] };
                if (specs.Length != 0)
                {
                    dialog.SetFileTypes((uint)specs.Length, specs);
                    // The type index is one-based, so 1 selects the first filter.
                    dialog.SetFileTypeIndex(1);
                    // The default extension is the first pattern of the first spec without its
                    // leading '*' and '.'; "Images|*.png;*.jpg" gives "png", while a catch-all
                    // such as "*.*" trims to empty and sets none.
                    var ext = specs[0].Spec.Split(';')[0].TrimStart('*', '.');
                    if (!open && ext.Length > 0 && ext != "*") dialog.SetDefaultExtension(ext);
                }
            }
            if (!string.IsNullOrEmpty(name)) dialog.SetFileName(name);

            // Show keeps its HRESULT because of PreserveSig, so cancelling maps to null while any
            // other failure is thrown as an exception.
            var hr = dialog.Show(0);
            if (hr == HRESULT_CANCELLED) return null;
            Marshal.ThrowExceptionForHR(hr);

            // The chosen item and the dialog are each released in a finally, so both COM
            // references are dropped even if reading the path throws.
            dialog.GetResult(out var item);
            try
            {
                item.GetDisplayName(SIGDN_FILESYSPATH, out var path);
                return path;
            }
            finally { Marshal.ReleaseComObject(item); }
        }
        finally { Marshal.ReleaseComObject(dialog); }
    }


    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FilterSpec
    {
        /// <summary>
        /// Both fields marshal as wide-string pointers, giving the native name-and-pattern pair
        /// layout that SetFileTypes expects.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string Spec;
    }

    /// <summary>
    /// COM calls go by vtable slot, so these members must stay in native order, including those
    /// never called, with Show first as the inherited modal-window method.
    /// </summary>
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] specs);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int place);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bc, ref Guid bhid, ref Guid riid, out nint ppv);
        void GetParent(out IShellItem parent);
        /// <summary>
        /// The marshaler turns the returned wide string into a managed string and frees the native
        /// buffer.
        /// </summary>
        void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
}

internal static partial class NativeDialogs
{
    /// <summary>
    /// CLSID_FileOpenDialog. Creating it needs Windows' COM; elsewhere it throws, and Dialogs
    /// reports null.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialogCom
    {
    }

    /// <summary>
    /// CLSID_FileSaveDialog.
    /// </summary>
    [ComImport, Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B")]
    private class FileSaveDialogCom
    {
    }
}
