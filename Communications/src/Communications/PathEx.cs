/*
 * Joins paths and finds a path's parent for both styles: a path with a backslash goes to the
 * Windows System.IO calls, and any other path is handled as slash-separated text.
 */
using System.IO;

namespace Communications
{
    public class PathEx
    {
        public static string Combine(string destPath, string path2)
        {
            // Leading backslashes are trimmed because Path.Combine returns a rooted second path as
            // it stands and drops destPath.
            if(destPath.Contains("\\"))
                return Path.Combine(destPath, path2.TrimStart(new char[]{'\\'}));

            // For example, "/a/" and "/b" give "/a/b", with exactly one slash at the join.
            return destPath.TrimEnd('/') + "/" + path2.TrimStart('/');
        }

        public static void ConvertToWin(string path)
        {

        }

    }

    public class DirectoryEx
    {
        public static string GetParent(string path)
        {
            if (path.Contains("\\"))
                return Directory.GetParent(path)?.FullName ?? "";

            // Slash paths: "/a/b/" gives "/a", and "/a", "a" and "/" give "".
            int startIndex = path.TrimEnd('/').LastIndexOf('/');

            if (startIndex <= 0) return "";

            return path.TrimEnd('/').Substring(0, startIndex);
        }

    }
}
