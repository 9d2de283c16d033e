/*
 * Exception holding one path; CreatePdf throws it for multimedia downloads.
 */
using System;

namespace VelveFen
{
    public class MultimediaException : System.ApplicationException
    {
        public string Path { get; }
        public MultimediaException(string path)
        {
            Path = path;
        }
    }
}
