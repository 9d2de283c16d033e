/*
 * Exception holding one path, which the constructor sets once and which is exposed read-only.
 */
using System;

namespace VelveFen
{
    public class UpdateAvailableException : System.ApplicationException
    {
        public string Path { get; }
        public UpdateAvailableException(string path)
        {
            Path = path;
        }
    }
}
