/*
 * File-system and archive operations that Program and UPMHash reach only through this interface,
 * so either can be given another implementation.
 */
using System.Collections.Generic;

namespace UPMHash.Cli
{
    public interface IUtilities
    {
        bool IsDirectory(string path);
        bool IsFile(string path);
        IEnumerable<HashPath> GetAllPaths(string path, bool root = true);
        void ExtractTarball(string path, string destFolder);
        bool IsTgz(string path);
        IEnumerable<string> GetFileSystemEntries(string path);
    }
}
