using Communications;
using Communications.Messages;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TransferConnector.RemoteModel;

namespace TransferConnector.Utils
{
    public static class FileFolderUtils
    {
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static bool RecursiveDelete(DirectoryInfo baseDir)
        {
            try
            {
                baseDir.Delete(true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }

            return false;
        }

        public static void PopulateWithFiles(DirectoryInfo di, List<FileInfo> files, ref int fileCount, ref int folderCount)
        {
            try
            {
                foreach (FileInfo file in di.GetFiles())
                {
                    files.Add(file);
                    fileCount++;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }


            try
            {
                foreach (DirectoryInfo folder in di.GetDirectories())
                {
                    PopulateWithFiles(folder, files, ref fileCount, ref folderCount);
                    folderCount++;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        public static void PopulateWithRemoteFiles(RemoteDirectoryInfo rdi, List<RemoteFileInfo> files)
        {
            foreach (var file in rdi.SubFiles)
            {
                files.Add(file);
            }

            foreach (var folder in rdi.SubFolders)
            {
                PopulateWithRemoteFiles(folder, files);
            }
        }

        public static List<RemoteFileInfo> GetFlatList(RemoteDirectoryInfo info)
        {
            var files = new List<RemoteFileInfo>();
            PopulateWithRemoteFiles(info, files);
            return files;
        }
    }
}
