using System;
using System.Xml.Linq;

namespace FM.Service
{
    /// <summary>An error answer of the FM web service: &lt;Error&gt;&lt;Type/&gt;&lt;Message/&gt;&lt;/Error&gt;.</summary>
    public class ServiceException : Exception
    {
        public XElement Xml { get; }

        public ServiceException(XElement xml) : base((string)xml.Element("Message"))
        {
            Xml = xml;
        }
    }
}
