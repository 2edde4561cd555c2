/*
 * Checks the target and then drives IUPMCrypto to hash a tarball, a package folder or a single
 * file, returning the crypto object's lowercase hex digest. A tarball is extracted into a
 * temporary folder and hashed as a package. A package folder may use a nested package/ layout,
 * which changes which folder gets hashed. Disposing this object disposes the crypto object.
 */
using System.Linq;
using System.Threading.Tasks;

namespace UPMHash.Cli
{
    public interface IUPMHash : System.IDisposable
    {
        Task<string> HashTgz(string tgzPath, int timestamp);
        Task<string> HashPackage(string path, int timestamp);
        Task<string> HashFile(string path, int timestamp);
    }

    public class UPMHash : IUPMHash
    {
        private readonly IUPMCrypto m_Crypto;
        private readonly IUtilities m_Utilities;

        public UPMHash(IUtilities utilities, IUPMCrypto crypto)
        {
            m_Utilities = utilities;
            m_Crypto = crypto;
        }

        public string Hash => m_Crypto.Hash;

        public void Dispose()
        {
            m_Crypto.Dispose();
        }

        public async Task<string> HashTgz(string tgzPath, int timestamp)
        {
            if (!m_Utilities.IsTgz(tgzPath))
            {
                throw new NotATgzException($"File at path {tgzPath} does not appear to have a supported tgz extension");
            }
            // The return awaits inside the using block, so the temporary folder is deleted only
            // after the package hash completes.
            using (var tempFolder = new TempDirectory())
            {
                m_Utilities.ExtractTarball(tgzPath, tempFolder.Path);
                return await HashPackage(tempFolder.Path, timestamp);
            }
        }

        public async Task<string> HashPackage(string path, int timestamp)
        {
            if (!m_Utilities.IsDirectory(path))
            {
                throw new NotAFolderException($"Path {path} is not a folder");
            }

            // A package/package.json file selects the nested layout, where package/ must be the
            // only top-level entry; a README beside package/, for example, throws
            // FileOutsidePackageException.
            bool is1_0_Package = m_Utilities.IsFile(System.IO.Path.Join(path, "package", "package.json"));

            if (is1_0_Package)
            {
                foreach (string fsEntry in m_Utilities.GetFileSystemEntries(path))
                {
                    string relativePath = System.IO.Path.GetRelativePath(path, fsEntry);
                    if (!relativePath.Equals("package"))
                    {
                        throw new FileOutsidePackageException($@"A file or folder ""{relativePath}"" exists is outside the package directory.");
                    }
                }
            }
            else if (!m_Utilities.IsFile(System.IO.Path.Join(path, "package.json")))
            {
                throw new NotAPackageException($"Path {path} does not contain a package.json, and is not a package");
            }

            // In the nested layout, relative paths start inside package/, so that folder's name is
            // not part of any per-file digest.
            path = is1_0_Package ? System.IO.Path.Join(path, "package") : path;
            var paths = m_Utilities.GetAllPaths(path, true);

            await m_Crypto.CalculateHash(path, paths, timestamp);
            return Hash;
        }

        public async Task<string> HashFile(string path, int timestamp)
        {
            if (!m_Utilities.IsFile(path))
            {
                throw new NotAFileException($"Path {path} is not a file");
            }

            // The file is its own base path, so only its content is hashed with the timestamp and
            // its name is not.
            await m_Crypto.CalculateHash(path, new HashPath { Path = path, IsEmptyFolder = false }, timestamp);
            return Hash;
        }
    }
}
