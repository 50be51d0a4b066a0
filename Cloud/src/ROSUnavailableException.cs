/*
 * Cloud exception type offering the three usual constructors; the parameterless one passes no
 * message to the base.
 */
using System;

namespace Cloud
{
    public class ROSUnavailableException : CloudException
    {
        public ROSUnavailableException()
        {
            
        }
        
        public ROSUnavailableException(string message) : base(message)
        {
            
        }

        public ROSUnavailableException(string message, Exception inner) : base(message, inner)
        {
            
        }
        
    }
}
