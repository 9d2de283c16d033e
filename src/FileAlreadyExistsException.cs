/*
 * Exception holding one path; CreatePdf throws it when a finished PDF already exists.
 */
using System;

namespace VelveFen
{
    public class FileAlreadyExistsException : System.ApplicationException
    {
        public string Path { get; }
        public FileAlreadyExistsException(string path)
        {
            Path = path;
        }
    }
}
