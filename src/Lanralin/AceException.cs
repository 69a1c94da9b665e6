/*
 * Plain exception type with the two standard constructors, caught apart from others.
 */
using System;


namespace Lanralin
{
    public class AceException : System.Exception
    {
        public AceException() : base()
        {
        }

        public AceException(string s) : base(s)
        {
        }
    }
}
