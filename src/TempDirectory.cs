/*
 * Creates a uniquely named folder under the system temp path when constructed, and deletes it with
 * all its contents on disposal if it still exists.
 */
using System;
using System.IO;

namespace UPMHash.Cli
{
    public class TempDirectory : IDisposable
    {
        public readonly string Path;

        public TempDirectory()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            if(Directory.Exists(Path))
            {
                Directory.Delete(Path, true);
            }
        }
    }
}
