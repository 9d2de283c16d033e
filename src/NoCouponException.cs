/*
 * Exception holding one path; Process throws it with the temp folder when no coupon exists.
 */
using System;

namespace VelveFen
{
    public class NoCouponException : System.ApplicationException
    {
        public string Path { get; }
        public NoCouponException(string path)
        {
            Path = path;
        }
    }
}
