/*
 * One entry to hash: a file, or a folder marked as empty.
 */
namespace UPMHash.Cli
{
    public class HashPath
    {
        public bool IsEmptyFolder;
        public string Path;
    }
}
