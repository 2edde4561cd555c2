/*
 * Computes a SHA-256 digest over a timestamp and one or more paths and returns it as lowercase
 * hex. Each path first gets its own SHA-256 of its relative name and canonicalised content. The
 * combined digest is fed step by step into m_Sha256 through TransformBlock and closed with
 * TransformFinalBlock, so Hash is read only after a CalculateHash call has finished. The per-path
 * digests run in parallel on the thread pool, each on a separate UPMCrypto instance, and are
 * sorted before they are combined, so the result does not depend on the order the paths were
 * listed in.
 */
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

    public class UPMCrypto : IUPMCrypto
    {
        /// <summary>
        /// Accumulates the combined digest and is shared by every TransformBlock call on this
        /// instance.
        /// </summary>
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
        /// Sixty-four lowercase hex characters; for example, the bytes 0xAB 0x01 become "ab01".
        /// </summary>
        public string Hash => BitConverter.ToString(m_Sha256.Hash).Replace("-", "").ToLower();

        private void HashTimestamp(int timestamp)
        {
            // Four bytes in the machine's byte order, hashed before any path.
            byte[] timestampBytes = BitConverter.GetBytes(timestamp);
            TransformBlock(timestampBytes, 0, timestampBytes.Length, timestampBytes, 0);
        }

        public async Task CalculateHash(string basePath, IEnumerable<HashPath> filePaths, int timestamp)
        {
            HashTimestamp(timestamp);

            var pathHashes = await Task.WhenAll(filePaths.Select(f => GetPathHashAsync(basePath, f)).ToList());
            // Each non-empty entry is lowercase hex, so this case-insensitive order matches
            // ordinal order. The hex text is what gets hashed, not the raw digest bytes.
            string[] orderedPathHashes = pathHashes.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();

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

        private async Task<string> GetPathHashAsync(string basePath, HashPath path)
        {
            return await Task.Run(() =>
            {
                using var instance = new UPMCrypto();
                // A path equal to basePath, which is what HashFile passes, adds no name and only
                // its content.
                if (basePath != path.Path)
                {
                    // Separators become '/' so the same tree gives the same digest on Windows and
                    // Unix; for example, lib\a.cs becomes lib/a.cs.
                    string relativePath = Path.GetRelativePath(basePath, path.Path).Replace(Path.DirectorySeparatorChar, '/');

                    // A .signature file at any depth is left out; its empty string adds no bytes
                    // to the combined digest.
                    if (Path.GetFileName(relativePath).Equals(".signature"))
                    {
                        return "";
                    }

                    byte[] pathBytes = Encoding.UTF8.GetBytes(relativePath);
                    instance.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);
                }

                // An empty folder adds only its relative name.
                if (!path.IsEmptyFolder)
                {
                    using FileStream fileStream = new FileStream(path.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    byte[] buffer = new byte[8192];
                    // Large enough for the characters of any 8192-byte read, so GetChars always
                    // fits into chars.
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    string heldCr = "";
                    int heldNuls = 0;
                    bool contentStarted = false;
                    int bytesRead;
                    // The content is canonicalised as a whole, read by read: the decoder keeps a
                    // character split between reads, a trailing CR waits for the next read so a split
                    // CRLF still becomes LF, and trailing NULs are only counted until other content
                    // follows them, so only NULs at either end of the file are trimmed.
                    do
                    {
                        bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                        // Passing flush on the zero-byte final read releases any bytes the decoder
                        // still holds.
                        int charCount = decoder.GetChars(buffer, 0, bytesRead, chars, 0, bytesRead == 0);
                        string fileContent = (heldCr + new string(chars, 0, charCount)).Replace("\r\n", "\n");
                        if (!contentStarted)
                        {
                            fileContent = fileContent.TrimStart('\0');
                            contentStarted = fileContent.Length > 0;
                        }
                        string canonicalContent = fileContent.TrimEnd('\0');
                        int trailingNuls = fileContent.Length - canonicalContent.Length;
                        // For example, a read ending "a\r" emits "a" and holds "\r", and a next
                        // read starting "\nb" becomes "\r\nb" and then "\nb". A CR is not held
                        // when NULs follow it or on the final zero-byte read, so a lone trailing
                        // CR is kept.
                        heldCr = bytesRead > 0 && trailingNuls == 0 && canonicalContent.EndsWith('\r') ? "\r" : "";
                        canonicalContent = canonicalContent.Substring(0, canonicalContent.Length - heldCr.Length);
                        if (canonicalContent.Length > 0)
                        {
                            // NULs held from earlier reads are emitted only once other content
                            // follows them. The reads "a\0\0" and "b" give "a\0\0b", while NULs
                            // still held at the end of the file are dropped.
                            canonicalContent = new string('\0', heldNuls) + canonicalContent;
                            heldNuls = 0;
                        }
                        heldNuls += trailingNuls;
                        byte[] canonicalFileBytes = Encoding.UTF8.GetBytes(canonicalContent);
                        instance.TransformBlock(canonicalFileBytes, 0, canonicalFileBytes.Length, canonicalFileBytes, 0);
                    }
                    while (bytesRead > 0);
                }

                instance.TransformFinalBlock(new byte[] { }, 0, 0);
                return instance.Hash;
            });
        }
    }
}
