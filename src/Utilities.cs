/*
 * Implements IUtilities on the local file system and uses SharpZipLib to read gzip-compressed tar
 * archives. GetAllPaths walks a folder tree recursively and lists each file and each empty
 * subfolder, skipping reparse points. That list of entries is what the hashing code consumes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace UPMHash.Cli
{
    public class Utilities : IUtilities
    {
        private static readonly string[] m_TgzExtensions = { ".tar.gz", ".tgz" };
        public bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }


        public bool IsFile(string path)
        {
            return File.Exists(path);
        }

        public IEnumerable<HashPath> GetAllPaths(string path, bool root = true)
        {
            string[] subFolders = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
            string[] files = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);

            List<HashPath> paths = new List<HashPath>();

            var hasFiles = files.Length != 0;
            // An empty subfolder gives one marked entry so it still affects the digest, while an
            // empty root gives no entries at all.
            if (!hasFiles && subFolders.Length == 0 && !root)
            {
                paths.Add(new HashPath { Path = path, IsEmptyFolder = true });
                return paths.ToArray();
            }

            var filesWithoutReparsePoints = files.Where(f => (File.GetAttributes(f) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint);
            if (hasFiles)
            {
                paths.AddRange(filesWithoutReparsePoints.Select(f => new HashPath { Path = f, IsEmptyFolder = false }));
            }

            foreach (string subFolder in subFolders)
            {
                // A folder that is a reparse point is skipped together with all its contents.
                if ((File.GetAttributes(subFolder) & FileAttributes.ReparsePoint) == 0)
                {
                    paths.AddRange(GetAllPaths(subFolder, false));
                }
            }

            return paths.ToArray();
        }

        public void ExtractTarball(string path, string destFolder)
        {
            // Any existing destination is wiped first, so extraction always starts in an empty
            // folder.
            if (!Directory.Exists(destFolder))
            {
                Directory.CreateDirectory(destFolder);
            }
            else
            {
                Directory.Delete(destFolder, true);
                Directory.CreateDirectory(destFolder);
            }

            using FileStream fileStream = File.OpenRead(path);
            using GZipInputStream gzipStream = new GZipInputStream(fileStream);
            using TarArchive tarArchive = TarArchive.CreateInputTarArchive(gzipStream, System.Text.Encoding.Default);
            tarArchive.ExtractContents(destFolder);
        }

        public bool IsTgz(string path)
        {
            // The suffix match is case-sensitive: "a.tgz" matches but "a.TGZ" does not.
            return m_TgzExtensions.Any(path.EndsWith);
        }

        public IEnumerable<string> GetFileSystemEntries(string path)
        {
            // Lists only top-level files and folders; HashPackage uses it to check the nested
            // layout.
            return Directory.EnumerateFileSystemEntries(path);
        }
    }
}
