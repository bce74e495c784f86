/*
 * Signals unreadable or corrupt trace data; Message returns the description given to the internal
 * constructor, unchanged.
 */
namespace TraceDumpEngine
{
    using System;

    public class BadTraceException : System.Exception
    {
        private string _Description;

        internal BadTraceException(string description)
        {
            _Description = description;
        }

        public override string Message
        {
            get { return _Description; }
        }
    }
}
