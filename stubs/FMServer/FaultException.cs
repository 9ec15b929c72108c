// Stands in for the FM web service's error answers: a handler throws this for <Error><Type/><Message/></Error>.
using System;

namespace FMServer
{
    public class FaultException : Exception
    {
        public string Type { get; }

        public FaultException(string type, string message) : base(message)
        {
            Type = type;
        }
    }
}
