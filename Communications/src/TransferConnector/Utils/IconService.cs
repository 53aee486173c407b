using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TransferConnector.Utils
{
    /// <summary>
    /// Shell name, type and icon lookups. Icons are cached per name, flags and folder kind; the
    /// cache is a plain Dictionary with no lock.
    /// </summary>
    public static class IconService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static Dictionary<string, Icon> _icons = new Dictionary<string, Icon>();

        /// <summary>
        /// Display name of a special folder, or null if it cannot be located. The PIDL from
        /// SHGetFolderLocation must be freed with ILFree, done in finally.
        /// </summary>
        public static string GetDisplayName(Environment.SpecialFolder specialFolder)
        {
            IntPtr pidl = IntPtr.Zero;
            try
            {
                var hr = Win32.SHGetFolderLocation(IntPtr.Zero, (int)specialFolder, IntPtr.Zero, 0, out pidl);
                if (hr.IsFailure)
                    return null;

                SHFILEINFO info;
                var result = Win32.SHGetFileInfo(pidl,
                    FILE_ATTRIBUTE_NORMAL,
                    out info,
                    (uint)Marshal.SizeOf(typeof(SHFILEINFO)),
                    (uint)
                    (IconService.SHGFI.DisplayName | IconService.SHGFI.PIDL));
                // This overload returns int; nonzero means the call succeeded.
                if (result != 0)
                    return info.szDisplayName;
                return null;
            }
            finally
            {
                if (pidl != IntPtr.Zero)
                    Win32.ILFree(pidl);
            }
        }

        /// <summary>
        /// Display name of a real path, or null when SHGetFileInfo fails.
        /// </summary>
        public static string GetDisplayName(string path)
        {
            SHFILEINFO shinfo = new SHFILEINFO();
            if (Win32.SHGetFileInfo(path, FILE_ATTRIBUTE_NORMAL, ref shinfo, (uint)Marshal.SizeOf(shinfo), SHGFI_DISPLAYNAME) == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                return shinfo.szDisplayName;
            }
        }

        /// <summary>
        /// Folder icons pass "folder" with the directory attribute and UseFileAttributes, so the
        /// shell gives its generic folder icon without touching the disk.
        /// </summary>
        public static Icon GetSmallFolderIcon()
        {
            return GetIcon("folder", SHGFI.SmallIcon | SHGFI.UseFileAttributes, true);
        }

        public static Icon GetLargeFolderIcon()
        {
            return GetIcon("folder", SHGFI.UseFileAttributes, true);
        }

        public static Icon GetSmallIcon(string fileName)
        {
            return GetIcon(fileName, SHGFI.SmallIcon, false);
        }

        public static Icon GetSystemDriveIcon()
        {
            return GetIconFromBitmap(ShellIcons.Properties.Resources.sysdrive);
        }

        public static Icon GetDriveIcon()
        {
            return GetIconFromBitmap(ShellIcons.Properties.Resources.drive);
        }

        public static Icon GetSmallIcon(Environment.SpecialFolder folder)
        {
            switch (folder)
            {
                case Environment.SpecialFolder.Desktop:
                    return GetIconFromBitmap(ShellIcons.Properties.Resources.desktop);
                case Environment.SpecialFolder.MyComputer:
                    return GetIconFromBitmap(ShellIcons.Properties.Resources.thisPC);
                case Environment.SpecialFolder.MyMusic:
                    return GetIconFromBitmap(ShellIcons.Properties.Resources.music);
                case Environment.SpecialFolder.Personal:
                    return GetIconFromBitmap(ShellIcons.Properties.Resources.documents);
                case Environment.SpecialFolder.MyPictures:
                    return GetIconFromBitmap(ShellIcons.Properties.Resources.pictures);
                case Environment.SpecialFolder.MyVideos:
                    return GetIconFromBitmap(ShellIcons.Properties.Resources.videos);
                default:
                    return GetSmallFolderIcon();
            }
        }

        /// <summary>
        /// Icon.FromHandle does not take ownership of the HICON from GetHicon, so the icon is
        /// cloned and the handle destroyed. The bitmap, a new copy from the resources, is disposed.
        /// </summary>
        public static Icon GetIconFromBitmap(Bitmap bmp)
        {
            using (bmp)
            {
                IntPtr hIcon = bmp.GetHicon();
                Icon icon = (Icon)Icon.FromHandle(hIcon).Clone();
                Win32.DestroyIcon(hIcon);
                return icon;
            }
        }

        public static Icon GetLargeIcon(string fileName)
        {
            return GetIcon(fileName, SHGFI.LargeIcon, false);
        }

        /// <summary>
        /// Empty or null extension is replaced by "empty" so the lookup still gets a name and a
        /// cache key.
        /// </summary>
        public static Icon GetSmallIconFromExtension(string extension)
        {
            if(string.IsNullOrEmpty(extension))
            {
                extension = "empty";
            }
            return GetIcon(extension, SHGFI.SmallIcon | SHGFI.UseFileAttributes, false);
        }

        /// <summary>
        /// No null check here, unlike the small variant; a null extension throws inside GetIcon and
        /// is caught, then ToLower is needed for the key first, so it throws before the try.
        /// </summary>
        public static Icon GetLargeIconFromExtension(string extension)
        {
            return GetIcon(extension, SHGFI.UseFileAttributes, false);
        }

        /// <summary>
        /// Key joins the lower-cased name, the flag value and the folder kind, e.g.
        /// "folder|17|True" for the small folder icon (SmallIcon 1 + UseFileAttributes 16).
        /// </summary>
        private static Icon GetIcon(string fileName, IconService.SHGFI flags, bool isFolder = false)
        {
            var key = fileName.ToLower() + "|" + (uint)flags + "|" + isFolder;
            try
            {
                if (_icons.ContainsKey(key))
                    return _icons[key];

                SHFILEINFO shinfo = new SHFILEINFO();
                IconService.Win32.SHGetFileInfo(fileName,
                    isFolder ? FILE_ATTRIBUTE_DIRECTORY: FILE_ATTRIBUTE_NORMAL,
                    ref shinfo,
                    (uint)Marshal.SizeOf(shinfo),
                    (uint)SHGFI.Icon | (uint)flags);

                // The shell handle is cloned into a managed Icon, then destroyed so the native
                // icon is not leaked.
                if (shinfo.hIcon != IntPtr.Zero)
                {
                    Icon icon = (Icon)Icon.FromHandle(shinfo.hIcon).Clone();
                    IconService.Win32.DestroyIcon(shinfo.hIcon);

                    _icons[key] = icon;
                    return icon;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
            // Failures are cached as null, so the same name and flags are not queried again and
            // later calls return null.
            _icons[key] = null;
            return null;
        }

        /// <summary>
        /// Type description such as a file type name; UseFileAttributes lets the argument be a bare
        /// extension that need not exist.
        /// </summary>
        public static string GetFileTypeDescription(string fileNameOrExtension)
        {
            SHFILEINFO shinfo = new SHFILEINFO();
            if (Win32.SHGetFileInfo(fileNameOrExtension, FILE_ATTRIBUTE_NORMAL, ref shinfo, (uint)Marshal.SizeOf(shinfo), (uint)(SHGFI.TypeName | SHGFI.UseFileAttributes)) == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                return shinfo.szTypeName;
            }
        }

        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint SHGFI_DISPLAYNAME = 0x000000200;
        private const uint SHGFI_PIDL = 0x000000008;

        /// <summary>
        /// Layout must match the native SHFILEINFO; the string sizes 260 and 80 are the fixed
        /// buffer lengths in that struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [Flags]
        private enum SHGFI
        {
            Icon = 0x000000100,
            DisplayName = 0x000000200,
            TypeName = 0x000000400,
            Attributes = 0x000000800,
            IconLocation = 0x000001000,
            ExeType = 0x000002000,
            SysIconIndex = 0x000004000,
            LinkOverlay = 0x000008000,
            Selected = 0x000010000,
            Attr_Specified = 0x000020000,
            /// <summary>
            /// LargeIcon is zero, so it only means the SmallIcon bit is absent.
            /// </summary>
            LargeIcon = 0x000000000,
            SmallIcon = 0x000000001,
            OpenIcon = 0x000000002,
            ShellIconSize = 0x000000004,
            PIDL = 0x000000008,
            UseFileAttributes = 0x000000010,
            AddOverlays = 0x000000020,
            OverlayIndex = 0x000000040
        }

        [Flags]
        public enum KnownFolderFlags : uint
        {
            SimpleIDList = 0x00000100,
            NotParentRelative = 0x00000200,
            DefaultPath = 0x00000400,
            Init = 0x00000800,
            NoAlias = 0x00001000,
            DontUnexpand = 0x00002000,
            DontVerify = 0x00004000,
            Create = 0x00008000,
            NoAppcontainerRedirection = 0x00010000,
            AliasOnly = 0x80000000
        }

        /// <summary>
        /// Wraps a native HRESULT returned by value; negative values are failures.
        /// </summary>
        public struct HResult
        {
            private int _value;
            public int Value => _value;
            public Exception Exception => Marshal.GetExceptionForHR(_value);
            public bool IsSuccess => _value >= 0;
            public bool IsFailure => _value < 0;
        }

        public class Win32
        {
            [DllImport("Shell32.dll")]
            public static extern int SHGetKnownFolderPath(
                [MarshalAs(UnmanagedType.LPStruct)]
                Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

            [DllImport("shell32", CharSet = CharSet.Auto)]
            public static extern int SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, uint flags);

            [DllImport("shell32.dll", CharSet = CharSet.Auto)]
            public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

            [DllImport("User32.dll")]
            public static extern int DestroyIcon(IntPtr hIcon);

            [DllImport("shell32")]
            public static extern HResult SHGetFolderLocation(IntPtr hwnd, int nFolder, IntPtr token, int dwReserved,
                out IntPtr pidl);

            [DllImport("shell32")]
            public static extern void ILFree(IntPtr pidl);
        }

    }
}
