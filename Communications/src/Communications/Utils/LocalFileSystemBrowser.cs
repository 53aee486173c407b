using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

using TransferConnector.Interfaces;
using TransferConnector.LocalModel;
using TransferConnector.Utils;

using Communications.Messages;

using log4net;

namespace Communications.Utils
{
    /// <summary>
    /// Implements access to local file system.
    /// </summary>
    public class LocalFileSystemBrowser
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IShellItem _desktopItem;

        private string downloadsFolderUID = "{374DE290-123F-4565-9164-39C4925E467B}";

        public LocalFileSystemBrowser()
        {
            // An empty path builds the computer root with its fixed children, so the desktop item
            // is created eagerly and reused by DesktopItem.
            this._desktopItem = new LocalShellItem(GetLocalItem("", true, false), this);
        }

        private LocalDirectoryInfo GetDesktopInfo()
        {
            var result = new LocalDirectoryInfo
            {
                IsDesktop = true,
                FullName = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Name = GetDesktopDisplayName(),
                IsSystemFolder = true,
                Level = 1,
                Icon = IconService.GetSmallIcon(Environment.SpecialFolder.Desktop)
            };

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(result.FullName);
                // A failure to read the date leaves AccessTime unset, and the entry is still
                // returned.
                result.AccessTime = directoryInfo.LastWriteTime;
            }
            catch {  }

            return result;
        }

        private LocalDirectoryInfo GetMyComp()
        {
            var result = new LocalDirectoryInfo
            {
                IsMyComp = true,
                Name = GetMyPCName(),
                FullName = GetMyPCName(),
                IsSystemFolder = true,
                Icon = IconService.GetSmallIcon(Environment.SpecialFolder.MyComputer),
                Level = 1
            };

            try
            {
                // FullName holds the display name rather than a path here, and any failure to read
                // the date is ignored.
                DirectoryInfo directoryInfo = new DirectoryInfo(result.FullName);
                result.AccessTime = directoryInfo.LastWriteTime;
            }
            catch { }

            return result;
        }

        private LocalDirectoryInfo GetDownloads()
        {
            string path = "";

            IntPtr p;
            // A negative HRESULT means failure, so the path falls back to a Downloads folder under
            // Personal. On success the shell allocates the string, and it must be freed with
            // FreeCoTaskMem once it has been copied.
            int res = IconService.Win32.SHGetKnownFolderPath(new Guid(downloadsFolderUID), (uint)IconService.KnownFolderFlags.DontVerify, IntPtr.Zero, out p);
            if (res >= 0)
            {
                path = Marshal.PtrToStringUni(p);
                Marshal.FreeCoTaskMem(p);
            }
            else
            {
                // The fallback path is not checked for existence, so the Downloads entry is added
                // even if that folder is absent.
                path = PathEx.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Downloads");
            }

            var result = new LocalDirectoryInfo
            {
                IsMyComp = false,
                Name = new DirectoryInfo(path).Name,
                FullName = path,
                IsSystemFolder = true,
                Icon = IconService.GetIconFromBitmap(ShellIcons.Properties.Resources.downloads),
                Level = 1
            };

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(result.FullName);
                result.AccessTime = directoryInfo.LastWriteTime;
            }
            catch { }

            return result;
        }

        private List<LocalDirectoryInfo> GetDrives()
        {
            List<LocalDirectoryInfo> result = new List<LocalDirectoryInfo>();
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach(DriveInfo drive in drives)
            {
                // Drives that are not ready are skipped entirely, so they never appear in the
                // tree.
                if (drive.IsReady)
                {
                    // The system disk is found by a lowercase substring test. For example, a
                    // system directory of C:\Windows\system32 gives the root "c:\", which matches
                    // drive "c:\".
                    bool isSystemDisk = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar).ToLower().Contains(drive.Name.ToLower());
                    LocalDirectoryInfo directoryInfo = new LocalDirectoryInfo
                        {
                            IsDisk = true,
                            FullName = drive.Name,
                            Icon = isSystemDisk ? IconService.GetSystemDriveIcon() : IconService.GetDriveIcon(),
                            IsSystemFolder = true,
                            Level = 1,
                            Name = drive.Name
                        };
                    // If the size or date cannot be read, the error is logged and the drive is
                    // still added without those values.
                    try
                    {
                        directoryInfo.Length = drive.TotalSize;
                        directoryInfo.AccessTime = drive.RootDirectory.LastWriteTime;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message, e);
                    }

                    result.Add(directoryInfo);
                }
            }
            return result;
        }

        public LocalDirectoryInfo GetSpecialFolderInfo(Environment.SpecialFolder folder)
        {
            // A null display name means the folder is not offered, and the caller gets null.
            if (IconService.GetDisplayName(folder)!=null)
            {

                var result = new LocalDirectoryInfo
                {
                    Name = IconService.GetDisplayName(folder),
                    FullName = Environment.GetFolderPath(folder),
                    IsSystemFolder = true,
                    Icon = IconService.GetSmallIcon(folder),
                    Level = 1
                };

                try
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(result.FullName);
                    result.AccessTime = directoryInfo.LastWriteTime;
                }
                catch{ }

                return result;
            }
            return null;
        }

        /// <summary>
        /// Gets information about folder of local file system.
        /// </summary>
        /// <param name="itemPath">Path of folder, which should be updated.</param>
        /// <param name="isDesktop">Is it desktop folder.</param>
        /// <param name="isPC">Is it \"My computer\" folder.</param>
        /// <param name="isRecursive">Determines whether full tree is required or only current level.</param>
        public LocalDirectoryInfo GetLocalItem(string itemPath, bool isDesktop, bool isPC, bool isRecursive = false)
        {
            // An empty path is treated as the computer root. Its children are added in this order:
            // desktop, ready drives, Downloads, then the personal media folders that exist.
            if (itemPath == "")
            {
                LocalDirectoryInfo pc = GetMyComp();
                
                pc.SubFolders.Add(GetDesktopInfo());
                
                pc.SubFolders.AddRange(GetDrives());

                pc.SubFolders.Add(GetDownloads());

                var personal = GetSpecialFolderInfo(Environment.SpecialFolder.Personal);
                // A media folder is added only when a display name exists and its directory is
                // present on disk.
                if (personal!=null && Directory.Exists(personal.FullName))
                {
                    pc.SubFolders.Add(personal);
                }

                var pictures = GetSpecialFolderInfo(Environment.SpecialFolder.MyPictures);
                if (pictures != null && Directory.Exists(pictures.FullName))
                {
                    pc.SubFolders.Add(pictures);
                }

                var music = GetSpecialFolderInfo(Environment.SpecialFolder.MyMusic);
                if (music != null && Directory.Exists(music.FullName))
                {
                    pc.SubFolders.Add(music);
                }

                var videos = GetSpecialFolderInfo(Environment.SpecialFolder.MyVideos);
                if (videos != null && Directory.Exists(videos.FullName))
                {
                    pc.SubFolders.Add(videos);
                }

                return pc;
            }

            // Enumeration errors in the desktop branch are not caught, so they propagate to the
            // caller.
            if (isDesktop)
            {
                DirectoryInfo desktopinfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                var result = new LocalDirectoryInfo
                {
                    IsDesktop = true,
                    FullName = desktopinfo.FullName,
                    Name = GetDesktopDisplayName(),
                    IsSystemFolder = true,
                    AccessTime = desktopinfo.LastWriteTime,
                    Icon = IconService.GetSmallIcon(Environment.SpecialFolder.Desktop),
                    Level = 0
                };

                DirectoryInfo[] dirs = desktopinfo.GetDirectories();
                foreach (DirectoryInfo dir in dirs)
                {
                    // Desktop subfolders get Level 2, while the desktop itself gets Level 0 here
                    // and Level 1 as a child of the computer.
                    result.SubFolders.Add(new LocalDirectoryInfo
                    {
                        FullName = dir.FullName,
                        Name = dir.Name,
                        AccessTime = dir.LastWriteTime,
                        Icon = IconService.GetSmallFolderIcon(),
                        Level = 2
                    });
                }

                FileInfo[] files = desktopinfo.GetFiles();
                foreach (FileInfo file in files)
                {
                    // Files marked System or Hidden, and files whose extension is exactly
                    // ".rpctemp", are left out. The extension test is case-sensitive.
                    if (file.Exists && (file.Attributes & FileAttributes.System) == 0 && (file.Attributes & FileAttributes.Hidden) == 0 
                        && file.Extension != ".rpctemp")
                    {
                        var fileInfo = new LocalFileInfo
                        {
                            FullName = file.FullName,
                            Name = file.Name,
                            Length = file.Length,
                            Extension = file.Extension,
                            AccessTime = file.LastWriteTime,
                            LastWriteTime = file.LastWriteTime,
                            Attributes = new FileInformation
                            {
                                CreateDateTime = file.CreationTime,
                                ModifiedDateTime = file.LastWriteTime,
                                IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
                                IsArchive = (file.Attributes & FileAttributes.Archive) != 0,
                                IsReadonly = (file.Attributes & FileAttributes.ReadOnly) != 0
                            }
                        };
                        result.SubFiles.Add(fileInfo);
                    }
                }

                return result;
            }
            // This branch builds the same root as the empty-path branch, but here a media folder
            // is added whenever a display name exists, without checking that the directory is on
            // disk.
            if (isPC)
            {
                LocalDirectoryInfo pc = GetMyComp();
                
                pc.SubFolders.Add(GetDesktopInfo());
                
                pc.SubFolders.AddRange(GetDrives());

                pc.SubFolders.Add(GetDownloads());

                var personal = GetSpecialFolderInfo(Environment.SpecialFolder.Personal);
                if (personal != null)
                {
                    pc.SubFolders.Add(personal);
                }

                var pictures = GetSpecialFolderInfo(Environment.SpecialFolder.MyPictures);
                if (pictures != null)
                {
                    pc.SubFolders.Add(pictures);
                }

                var music = GetSpecialFolderInfo(Environment.SpecialFolder.MyMusic);
                if (music != null)
                {
                    pc.SubFolders.Add(music);
                }

                var videos = GetSpecialFolderInfo(Environment.SpecialFolder.MyVideos);
                if (videos != null)
                {
                    pc.SubFolders.Add(videos);
                }
                
                return pc;
            }

            // Any other path is tried first as a directory, then as a file.
            DirectoryInfo dirInfo = new DirectoryInfo(itemPath);
            if (dirInfo.Exists)
            {
                LocalDirectoryInfo result = new LocalDirectoryInfo
                {
                    FullName = dirInfo.FullName,
                    Name = dirInfo.Name,
                    Icon = IconService.GetSmallFolderIcon(),
                    Level = -1
                };

                // In the non-recursive case only one level is listed, and folder icons are set.
                if (!isRecursive)
                {

                    // A failure to list the directories is logged, and the file listing below is
                    // still attempted, so a partial result can be returned.
                    try
                    {
                        DirectoryInfo[] dirs = dirInfo.GetDirectories();
                        foreach (DirectoryInfo dir in dirs)
                        {
                            // An error on one subfolder is logged and skipped without stopping the
                            // loop.
                            try
                            {
                                result.SubFolders.Add(new LocalDirectoryInfo
                                {
                                    FullName = dir.FullName,
                                    Name = dir.Name,
                                    Icon = IconService.GetSmallFolderIcon(),
                                    AccessTime = dir.LastWriteTime
                                });
                            }
                            catch (Exception e)
                            {
                                Log.Error(e.Message, e);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message, e);
                    }

                    try
                    {
                        FileInfo[] files = dirInfo.GetFiles();
                        foreach (FileInfo file in files)
                        {
                            if (file.Exists && (file.Attributes & FileAttributes.System) == 0 && (file.Attributes & FileAttributes.Hidden) == 0
                                && file.Extension!=".rpctemp")
                            {
                                result.SubFiles.Add(new LocalFileInfo
                                {
                                    FullName = file.FullName,
                                    Length = file.Length,
                                    Name = file.Name,
                                    Extension = file.Extension,
                                    AccessTime = file.LastWriteTime,
                                    LastWriteTime = file.LastWriteTime,
                                    Attributes = new FileInformation
                                    {
                                        CreateDateTime = file.CreationTime,
                                        ModifiedDateTime = file.LastWriteTime,
                                        IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
                                        IsArchive = (file.Attributes & FileAttributes.Archive) != 0,
                                        IsReadonly = (file.Attributes & FileAttributes.ReadOnly) != 0
                                    }
                                });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message, e);
                    }
                }
                else
                {
                    // In the recursive case the whole subtree is filled. An error at the top level
                    // of RecursiveFill is not caught here and reaches the caller.
                    RecursiveFill(dirInfo, result);
                }

                return result;
            }
            // When the path names a file, the result is its parent folder containing only that
            // file. This check rejects only System and Hidden files, not the ".rpctemp" extension.
            FileInfo file2 = new FileInfo(itemPath);
            if (file2.Exists && (file2.Attributes & FileAttributes.System) == 0 && (file2.Attributes & FileAttributes.Hidden) == 0)
            {
                var folder = new LocalDirectoryInfo
                {
                    FullName = file2.Directory.FullName,
                    Name = file2.Directory.Name,
                    SubFiles =
                    {
                        new LocalFileInfo
                        {
                            FullName = file2.FullName,
                            Length = file2.Length,
                            Name = file2.Name,
                            Extension = file2.Extension,
                            AccessTime = file2.LastWriteTime,
                            LastWriteTime = file2.LastWriteTime,
                            Attributes = new FileInformation
                            {
                                CreateDateTime = file2.CreationTime,
                                ModifiedDateTime = file2.LastWriteTime,
                                IsHidden = (file2.Attributes & FileAttributes.Hidden) != 0,
                                IsArchive = (file2.Attributes & FileAttributes.Archive) != 0,
                                IsReadonly = (file2.Attributes & FileAttributes.ReadOnly) != 0
                            }
                        }
                    }
                };

                return folder;
            }

            // The result is null when the path is neither an existing directory nor a visible
            // file.
            return null;
        }

        /// <summary>
        /// Gets information about specific file.
        /// </summary>
        /// <param name="filePath">Full name of file.</param>
        public LocalFileInfo GetLocalFileInfo(string filePath)
        {
            FileInfo file = new FileInfo(filePath);
            if (file.Exists)
            {
                var fileInfo = new LocalFileInfo
                {
                    FullName = file.FullName,
                    Length = file.Length,
                    Name = file.Name,
                    Extension = file.Extension,
                    AccessTime = file.LastWriteTime,
                    LastWriteTime = file.LastWriteTime,
                    Attributes = new FileInformation
                    {
                        CreateDateTime = file.CreationTime,
                        ModifiedDateTime = file.LastWriteTime,
                        IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
                        IsArchive = (file.Attributes & FileAttributes.Archive) != 0,
                        IsReadonly = (file.Attributes & FileAttributes.ReadOnly) != 0
                    }
                };

                return fileInfo;
            }
            return null;
        }

        /// <summary>
        /// Files are added before subfolders. Exceptions from listing dir itself are not caught in
        /// this method.
        /// </summary>
        private void RecursiveFill(DirectoryInfo dir, LocalDirectoryInfo result)
        {
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                if (file.Exists && (file.Attributes & FileAttributes.System) == 0 && (file.Attributes & FileAttributes.Hidden) == 0
                    && file.Extension != ".rpctemp")
                {
                    result.SubFiles.Add(new LocalFileInfo
                    {
                        FullName = file.FullName,
                        Length = file.Length,
                        Name = file.Name,
                        Extension = file.Extension,
                        AccessTime = file.LastWriteTime,
                        LastWriteTime = file.LastWriteTime,
                        Attributes = new FileInformation
                        {
                            CreateDateTime = file.CreationTime,
                            ModifiedDateTime = file.LastWriteTime,
                            IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
                            IsArchive = (file.Attributes & FileAttributes.Archive) != 0,
                            IsReadonly = (file.Attributes & FileAttributes.ReadOnly) != 0
                        }
                    });
                }
            }
            
            DirectoryInfo[] dirs = dir.GetDirectories();
            foreach (DirectoryInfo subDir in dirs)
            {
                try
                {
                    // Recursively listed folders carry no icon.
                    LocalDirectoryInfo newElement = new LocalDirectoryInfo
                    {
                        FullName = subDir.FullName,
                        Name = subDir.Name,
                        Icon = null,
                        AccessTime = subDir.LastWriteTime
                    };
                    // The folder is added before its recursion runs. If an error occurs deeper
                    // down, the error is logged and the folder stays in the tree with whatever
                    // contents were filled before the failure.
                    result.SubFolders.Add(newElement);
                    RecursiveFill(subDir, newElement);
                }
                catch (Exception e)
                {
                    Log.Error(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Returns information about desktop folder..
        /// </summary>
        public IShellItem DesktopItem
        {
            get
            {
                return this._desktopItem;
            }
        }

        /// <summary>
        /// The name is re-read through IconService on every access.
        /// </summary>
        public string MyComputerName
        {
            get
            {
                return this.GetMyPCName();
            }
        }

        public string GetDesktopDisplayName()
        {
            return IconService.GetDisplayName(Environment.SpecialFolder.Desktop);
        }

        public string GetMyPCName()
        {
            return IconService.GetDisplayName(Environment.SpecialFolder.MyComputer);
        }

    }
}
