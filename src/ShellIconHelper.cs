/*
 * Gets small Windows shell icons through SHGetFileInfo and turns them into frozen WPF images. An
 * existing local path is looked up by its path on every call. Remote names and missing paths are
 * looked up with SHGFI_USEFILEATTRIBUTES and a made-up name, and cached once per extension or once
 * for all folders. Every icon handle returned by the shell is copied into a bitmap and then
 * destroyed.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZenveTro;

/// <summary>Windows 셸이 파일·폴더에 쓰는 작은 아이콘. 셸이 아이콘을 주지 않으면 null.</summary>
public static class ShellIconHelper
{
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint SHGFI_PIDL = 0x8;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHGetFileInfoW")]
    private static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("shell32.dll")]
    private static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, int nFolder, out IntPtr ppidl);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>이름만으로 정해지는 아이콘(원격 파일, 없는 경로)은 확장자별로 한 번만 만든다.</summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> ByType = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>있는 로컬 경로는 그 항목의 아이콘을, 그 밖(원격 이름 등)은 확장자·폴더 여부에 따른 아이콘을 준다.
    /// 다른 스레드에서 불러도 되도록 얼린 이미지를 돌려준다.</summary>
    public static ImageSource? GetIcon(string pathOrName, bool isDirectory)
    {
        // Only a fully qualified path that exists as the matching kind gets its own icon; relative
        // names never touch the disk.
        if (Path.IsPathFullyQualified(pathOrName) && (isDirectory ? Directory.Exists(pathOrName) : File.Exists(pathOrName)))
            return FromFileInfo(pathOrName, 0, SHGFI_ICON | SHGFI_SMALLICON);
        // The folder key cannot clash with an extension, which is either empty or begins with a
        // dot. "report.PDF" and "a.pdf" share one key under the ignore-case comparer.
        string key = isDirectory ? "<dir>" : Path.GetExtension(pathOrName);
        // A name made of "file" plus the extension is enough, because with these flags the shell
        // goes by name and attributes only. A null result is cached too, so the shell is not asked
        // again for that type.
        return ByType.GetOrAdd(key, _ => FromFileInfo(isDirectory ? "folder" : "file" + key,
            isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL, SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES));
    }

    public static ImageSource? GetDesktopIcon()
    {
        // The desktop is requested by its ID list rather than a path, and that list is freed with
        // FreeCoTaskMem after the icon is read.
        if (SHGetSpecialFolderLocation(IntPtr.Zero, 0 /* CSIDL_DESKTOP */, out var pidl) != 0) return null;
        try
        {
            var info = new SHFILEINFO();
            SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_PIDL | SHGFI_ICON | SHGFI_SMALLICON);
            return ToImage(info.hIcon);
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    private static ImageSource? FromFileInfo(string path, uint attributes, uint flags)
    {
        var info = new SHFILEINFO();
        SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags);
        return ToImage(info.hIcon);
    }

    private static ImageSource? ToImage(IntPtr hIcon)
    {
        if (hIcon == IntPtr.Zero) return null;
        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        finally { DestroyIcon(hIcon); }
    }
}
