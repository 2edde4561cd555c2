/*
 * Reads two command-line arguments, a target path and a 32-bit timestamp, picks one hash routine
 * by what the path is, and prints the hex digest to standard output. ProcessArguments records
 * argument problems in m_ExecutionResult, and Run stops on them before any hashing starts.
 * Exceptions thrown while hashing are printed to standard error and turned into exit codes. Main
 * builds the real utilities and crypto objects and blocks on Run.
 */
using System;
using System.Threading.Tasks;

namespace UPMHash.Cli
{
    /// <summary>
    /// Process exit codes; Main casts the chosen member to int and returns it.
    /// </summary>
    public enum ExitCode
    {
        Ok = 0,
        GeneralError = 1,
        PathDoesNotExist = 3,
        TooManyArguments = 4,
        MissingArgument = 5,
        InvalidTimestamp = 6,
        FilesOutsidePackage = 7,
        NoPackageJson = 8
    }

    public class Program
    {
        private readonly string[] m_Arguments;
        private readonly IUPMHash m_UpmHash;
        private readonly IUtilities m_Utilities;
        private readonly string m_AssemblyName = typeof(Program).Assembly.GetName().Name;
        /// <summary>
        /// Stays Ok unless ProcessArguments records a failure; Run checks it before any hashing.
        /// </summary>
        private ExitCode m_ExecutionResult;
        private bool m_TargetIsDirectory;
        private string m_TargetPath;
        private int m_Timestamp;

        public Program(string[] args, IUtilities utilities, IUPMHash upmHash)
        {
            m_Arguments = args;
            m_ExecutionResult = ExitCode.Ok;
            m_Utilities = utilities;
            m_UpmHash = upmHash;
        }

        public async Task<ExitCode> Run()
        {
            ProcessArguments();

            if (m_ExecutionResult != ExitCode.Ok)
            {
                return m_ExecutionResult;
            }

            try
            {
                string result;
                // The order matters: a directory is tested first, then a .tgz or .tar.gz name, and
                // anything else is hashed as a single file, so a folder named x.tgz is hashed as a
                // package.
                if (m_TargetIsDirectory)
                {
                    result = await m_UpmHash.HashPackage(m_TargetPath, m_Timestamp);
                }
                else if (m_Utilities.IsTgz(m_TargetPath))
                {
                    result = await m_UpmHash.HashTgz(m_TargetPath, m_Timestamp);
                }
                else
                {
                    result = await m_UpmHash.HashFile(m_TargetPath, m_Timestamp);
                }

                // Written without a trailing newline, so the output is the digest alone.
                Console.Write(result);
                return m_ExecutionResult;
            }
            catch (FileOutsidePackageException e)
            {
                Console.Error.WriteLine(e);
                return ExitCode.FilesOutsidePackage;
            }
            catch (NotAPackageException e)
            {
                Console.Error.WriteLine(e);
                return ExitCode.NoPackageJson;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                // Any other exception ends here with exit code 1, including NotAFileException and
                // NotATgzException.
                return ExitCode.GeneralError;
            }
        }

        /// <summary>
        /// Checks run in this order: argument count, then timestamp, then whether the path exists.
        /// The first failure sets the exit code and returns, so the arguments "pkg" "abc" give
        /// InvalidTimestamp (6) without the path being looked at.
        /// </summary>
        private void ProcessArguments()
        {
            if (m_Arguments.Length < 2)
            {
                Console.WriteLine("Please provide a target path and timestamp");
                ShowUsage();
                m_ExecutionResult = ExitCode.MissingArgument;
                return;
            }

            if (m_Arguments.Length > 2)
            {
                Console.WriteLine(
                    "Too many arguments provided. If you are using a path with spaces please surround the path with quotes");
                ShowUsage();
                m_ExecutionResult = ExitCode.TooManyArguments;
                return;
            }

            try
            {
                // "1.5" throws FormatException and "3000000000" throws OverflowException, while a
                // negative value such as "-5" is accepted.
                m_Timestamp = Convert.ToInt32(m_Arguments[1]);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                Console.Write($"The provided timestamp {m_Arguments[1]} could not be parsed");
                ShowUsage();

                m_ExecutionResult = ExitCode.InvalidTimestamp;
                return;
            }

            m_TargetPath = m_Arguments[0];
            m_TargetIsDirectory = m_Utilities.IsDirectory(m_TargetPath);

            // The path must exist as a folder or a file; the tgz test comes later in Run and goes
            // by the name alone.
            if (!m_TargetIsDirectory && !m_Utilities.IsFile(m_TargetPath))
            {
                Console.WriteLine($"The specified path {m_TargetPath} does not exist");
                m_ExecutionResult = ExitCode.PathDoesNotExist;
            }
        }

        public static int Main(string[] args)
        {
            IUtilities utilities = new Utilities();

            using UPMHash upmHash = new UPMHash(utilities, new UPMCrypto());
            Program program = new Program(args, utilities, upmHash);
            // Run is waited on synchronously; upmHash, and the crypto object it disposes, are
            // released when Main returns.
            return (int)program.Run().GetAwaiter().GetResult();
        }

        private void ShowUsage()
        {
            Console.WriteLine("");
            Console.WriteLine($"Usage: {m_AssemblyName} <path> <timestamp>{Environment.NewLine}");
            Console.WriteLine("Required Arguments:");
            Console.WriteLine("  <path>: Path to a file, folder or tgz file (.tgz or .tar.gz) to hash");
            Console.WriteLine("  <timestamp>: Timestamp to be included with the hashing information");
        }
    }
}
