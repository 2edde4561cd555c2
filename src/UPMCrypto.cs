using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace UPMHash.Cli
{
    public interface IUPMCrypto : IDisposable
    {
        string Hash { get; }
        Task CalculateHash(string basePath, IEnumerable<HashPath> filePaths, int timestamp);
        Task CalculateHash(string basePath, HashPath filePath, int timestamp);
    }

    /// <summary>
    /// Computes the fingerprint as SHA-256 over the timestamp bytes followed by per-file hex
    /// hashes; each instance can finalize only once.
    /// </summary>
    public class UPMCrypto : IUPMCrypto
    {
        private SHA256 m_Sha256;

        public UPMCrypto()
        {
            CreateSha256();
        }

        public void Dispose()
        {
            m_Sha256.Dispose();
        }

        /// <summary>
        /// Lowercase hex with no separators, 64 characters for SHA-256; only valid after a final
        /// block.
        /// </summary>
        public string Hash => BitConverter.ToString(m_Sha256.Hash).Replace("-", "").ToLower();

        private void HashTimestamp(int timestamp)
        {
            // Uses machine byte order, so 1 hashes as 01 00 00 00 on little-endian hosts.
            byte[] timestampBytes = BitConverter.GetBytes(timestamp);
            TransformBlock(timestampBytes, 0, timestampBytes.Length, timestampBytes, 0);
        }

        public async Task CalculateHash(string basePath, IEnumerable<HashPath> filePaths, int timestamp)
        {
            HashTimestamp(timestamp);

            // Per-file hashes run in parallel, so sorting them afterwards makes the result
            // independent of enumeration and completion order.
            var tasks = await Task.WhenAll(filePaths.Select(f => GetPathHashAsync(basePath, f)).ToList());
            // Sorting the hashes rather than the paths means the order does not depend on file
            // names, except that the names are part of each file hash.
            string[] orderedPathHashes = tasks.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();

            foreach (string pathHash in orderedPathHashes)
            {
                byte[] pathHashBytes = Encoding.UTF8.GetBytes(pathHash);
                TransformBlock(pathHashBytes, 0, pathHashBytes.Length, pathHashBytes, 0);
            }

            TransformFinalBlock(new byte[] { }, 0, 0);
        }

        public async Task CalculateHash(string basePath, HashPath filePath, int timestamp)
        {
            HashTimestamp(timestamp);
            string pathHash = await GetPathHashAsync(basePath, filePath);
            byte[] pathHashBytes = Encoding.UTF8.GetBytes(pathHash);
            TransformBlock(pathHashBytes, 0, pathHashBytes.Length, pathHashBytes, 0);
            TransformFinalBlock(new byte[] { }, 0, 0);
        }

        private void CreateSha256()
        {
            m_Sha256 = SHA256.Create();
        }

        private int TransformBlock(byte[] inputBuffer, int inputOffset, int inputLength, byte[] outputBuffer,
            int outputOffset)
        {
            return m_Sha256.TransformBlock(inputBuffer, inputOffset, inputLength, outputBuffer, outputOffset);
        }

        private byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            return m_Sha256.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
        }

        /// <summary>
        /// Per-file hash is SHA-256 of the forward-slash relative path followed by the content with
        /// CRLF turned into LF.
        /// </summary>
        private async Task<string> GetPathHashAsync(string basePath, HashPath path)
        {
            return await Task.Run(() =>
            {
                using var instance = new UPMCrypto();
                // For a single file the base equals the path, so only its content is hashed.
                if (basePath != path.Path)
                {
                    string relativePath = Path.GetRelativePath(basePath, path.Path).Replace(Path.DirectorySeparatorChar, '/');

                    // A .signature file yields an empty string and so adds no bytes to the total
                    // hash.
                    if (Path.GetFileName(relativePath).Equals(".signature"))
                    {
                        return "";
                    }

                    byte[] pathBytes = Encoding.UTF8.GetBytes(relativePath);
                    instance.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);
                }

                if (!path.IsEmptyFolder)
                {
                    using FileStream fileStream = new FileStream(path.Path, FileMode.Open);
                    byte[] buffer = new byte[8192];
                    int bytesRead;
                    // Only the bytes read are decoded, and NULs at either end of them are trimmed.
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        string fileContent = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                        fileContent = fileContent.Replace("\r\n", "\n").Trim('\0');
                        byte[] canonicalFileBytes = Encoding.UTF8.GetBytes(fileContent);
                        instance.TransformBlock(canonicalFileBytes, 0, canonicalFileBytes.Length, canonicalFileBytes, 0);
                    }
                }

                instance.TransformFinalBlock(new byte[] { }, 0, 0);
                return instance.Hash;
            });
        }
    }
}
