/*
 * Each test builds input under a temporary folder and runs the tool through Run, which calls
 * Program.Main with a path and a timestamp and captures standard output. Hash checks that the run
 * succeeded and printed a 64-digit lowercase hex digest, then returns it. Most tests compare two
 * digests: a folder against its old layout, a folder against a tarball of it, or LF content
 * against CRLF content. Tests that feed bad input check only the exit code.
 */
using System;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace UPMHash.Cli.Tests
{
    /// <summary>
    /// Runs the tool through Program.Main, as a user starts it, on folders, files and tarballs made
    /// in a temporary folder. The tests redirect Console, so they stay in one class and never run
    /// in parallel with each other.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test gets its own empty
        /// folder, which Dispose removes.
        /// </summary>
        private readonly TempDirectory m_Temp = new TempDirectory();

        public void Dispose()
        {
            m_Temp.Dispose();
        }

        /// <summary>
        /// Both streams are restored in the finally block, so a Main that throws can't leave later
        /// tests writing into a discarded StringWriter. Anything written to the error stream is
        /// dropped.
        /// </summary>
        private static (int exitCode, string output) Run(params string[] args)
        {
            TextWriter oldOut = Console.Out;
            TextWriter oldError = Console.Error;
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(new StringWriter());
            try
            {
                // Tuple elements are evaluated left to right, so the output is read only after
                // Main has returned.
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        private string Write(string relativePath, string content)
        {
            string path = Path.Combine(m_Temp.Path, relativePath);
            // Creates the parent folders, so a nested relative path such as pkg/sub/x.txt can be
            // written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// The default timestamp is "1", so two digests being compared share a timestamp unless a
        /// test passes one.
        /// </summary>
        private string Hash(string relativePath, string timestamp = "1")
        {
            (int exitCode, string output) = Run(Path.Combine(m_Temp.Path, relativePath), timestamp);
            Assert.Equal((int)ExitCode.Ok, exitCode);
            Assert.Matches("^[0-9a-f]{64}$", output);
            return output;
        }

        private void MakePackage(string folder)
        {
            Write(Path.Combine(folder, "package.json"), "{\"name\":\"a\"}");
            Write(Path.Combine(folder, "sub", "x.txt"), "hi\n");
        }

        [Fact]
        public void PackageFolder_PrintsLowercaseHexWithoutNewline()
        {
            MakePackage("pkg");

            Hash("pkg");
        }

        [Fact]
        public void OldLayout_HashesLikeItsPackageFolder_AndRejectsSiblings()
        {
            MakePackage(Path.Combine("old", "package"));

            Assert.Equal(Hash(Path.Combine("old", "package")), Hash("old"));

            Write(Path.Combine("old", "extra.txt"), "x");
            // One extra file beside the package folder is enough for the old layout to be
            // rejected.
            Assert.Equal((int)ExitCode.FilesOutsidePackage, Run(Path.Combine(m_Temp.Path, "old"), "1").exitCode);
        }

        [Fact]
        public void Tarball_HashesLikeTheFolderItWasMadeFrom()
        {
            MakePackage(Path.Combine("src", "package"));
            string tgz = Path.Combine(m_Temp.Path, "p.tgz");
            using (FileStream file = File.Create(tgz))
            using (var gzip = new GZipStream(file, CompressionLevel.Optimal))
            {
                // Passing true stores entries under a top-level "package" folder, the same shape
                // as the old layout.
                TarFile.CreateFromDirectory(Path.Combine(m_Temp.Path, "src", "package"), gzip, true);
            }

            Assert.Equal(Hash(Path.Combine("src", "package")), Hash("p.tgz"));
        }

        [Fact]
        public void SingleFile_HashDependsOnTimestamp()
        {
            Write("f.txt", "content");

            Assert.NotEqual(Hash("f.txt", "1"), Hash("f.txt", "2"));
        }

        [Fact]
        public void FileLongerThanTheReadBuffer_IsHashedAsAWhole()
        {
            // The filler is one character short of 8192, so the character written next is the
            // 8192nd and ends a read of that size.
            string x = new string('x', 8191);
            Write("f.txt", x + "x" + new string('y', 10));
            // These digests are fixed at timestamp "0", so they only match the tool's output for
            // that timestamp.
            Assert.Equal("f9550b03c4d756ace168bd61eb1540236fd1674db278e34436da5360b9585a2c", Hash("f.txt", "0"));

            // A character, a CRLF or NULs that straddle the end of the first read.
            Write("e.txt", x + "\u00e9" + new string('y', 10));
            Assert.Equal("7d80d77553edb5478cded1300f3c1243c2f8473570eec7b7f288ea16edf5d9b2", Hash("e.txt", "0"));
            Write("lf.txt", x + "\n" + new string('y', 10));
            Write("crlf.txt", x + "\r\n" + new string('y', 10));
            // The test expects a CR to be dropped even when it comes right before the boundary and
            // its LF comes after it.
            Assert.Equal(Hash("lf.txt"), Hash("crlf.txt"));
            Write("nul.txt", x + "\0\0" + new string('y', 10));
            Assert.Equal("1a06a819ed4f37de8df8afebadc5bf398b025151bad2205659058dfbfa8979f3", Hash("nul.txt", "0"));
        }

        [Fact]
        public void BadInput_GivesItsExitCode()
        {
            Directory.CreateDirectory(Path.Combine(m_Temp.Path, "nopkg"));
            MakePackage("pkg");
            string pkg = Path.Combine(m_Temp.Path, "pkg");
            string junk = Write("x.tgz", "not a tarball");

            Assert.Equal((int)ExitCode.MissingArgument, Run().exitCode);
            Assert.Equal((int)ExitCode.TooManyArguments, Run(pkg, "1", "2").exitCode);
            Assert.Equal((int)ExitCode.InvalidTimestamp, Run(pkg, "abc").exitCode);
            // A value that is numeric but too large is still rejected with the same code as a
            // non-numeric one.
            Assert.Equal((int)ExitCode.InvalidTimestamp, Run(pkg, "99999999999").exitCode);
            Assert.Equal((int)ExitCode.PathDoesNotExist, Run(Path.Combine(m_Temp.Path, "missing"), "1").exitCode);
            Assert.Equal((int)ExitCode.NoPackageJson, Run(Path.Combine(m_Temp.Path, "nopkg"), "1").exitCode);
            // A file named .tgz that isn't a valid tarball fails with a general error rather than
            // being hashed as a single file.
            Assert.Equal((int)ExitCode.GeneralError, Run(junk, "1").exitCode);
        }

        [Fact]
        public void EmptySubfolder_ChangesTheHash_SignatureFileDoesNot()
        {
            MakePackage("pkg");
            string before = Hash("pkg");

            Write(Path.Combine("pkg", ".signature"), "signed");
            // A .signature file in the package is left out of the hash.
            Assert.Equal(before, Hash("pkg"));

            Directory.CreateDirectory(Path.Combine(m_Temp.Path, "pkg", "empty"));
            // The folder structure is part of the hash, so a new empty folder changes the digest.
            Assert.NotEqual(before, Hash("pkg"));
        }

        [Fact]
        public void CrlfContent_HashesLikeLf()
        {
            Write(Path.Combine("lf", "package.json"), "{\n\"name\":\"a\"\n}\n");
            Write(Path.Combine("crlf", "package.json"), "{\r\n\"name\":\"a\"\r\n}\r\n");

            Assert.Equal(Hash("lf"), Hash("crlf"));
        }
    }
}
