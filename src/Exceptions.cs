/*
 * Exception types that the hashing code throws when an input is the wrong kind. Program turns a
 * file outside the package into exit code 7, a missing package.json into 8, and every other one
 * into the general error code 1.
 */
using System;

namespace UPMHash.Cli
{
    public class NotAFolderException : Exception
    {
        public NotAFolderException(string message) :
            base(message)
        {
        }
    }

    public class NotAPackageException : Exception
    {
        public NotAPackageException(string message) :
            base(message)
        {
        }
    }

    public class NotAFileException : Exception
    {
        public NotAFileException(string message) :
            base(message)
        {
        }
    }

    public class NotATgzException : Exception
    {
        public NotATgzException(string message) :
            base(message)
        { }
    }

    public class FileOutsidePackageException : Exception
    {
        public FileOutsidePackageException(string message) :
                base(message)
        { }
    }
}
