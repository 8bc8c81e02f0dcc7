// Stand-in for the MSXML2 COM library: the DOM document, element and XMLHTTP members the program calls,
// over System.Xml and a synchronous HTTP request.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMElement
    {
        void setAttribute(string name, object value);

        /// <summary>A missing attribute gives DBNull.Value, as COM interop gives for a null VARIANT.</summary>
        object getAttribute(string name);
    }

    public class FreeThreadedDOMDocumentClass
    {
        private readonly XmlDocument document = new XmlDocument();

        public IXMLDOMElement createElement(string tagName)
        {
            return new DOMElement(document.CreateElement(tagName));
        }

        public IXMLDOMElement appendChild(IXMLDOMElement newChild)
        {
            document.AppendChild(((DOMElement)newChild).Element);
            return newChild;
        }

        public IXMLDOMElement documentElement
        {
            get { return document.DocumentElement == null ? null : new DOMElement(document.DocumentElement); }
        }

        public string xml
        {
            get { return document.OuterXml; }
        }

        /// <summary>Returns false, and leaves the document empty, when the text is not well-formed XML.</summary>
        public bool loadXML(string bstrXML)
        {
            try
            {
                document.LoadXml(bstrXML);
                return true;
            }
            catch (XmlException)
            {
                document.RemoveAll();
                return false;
            }
        }

        private class DOMElement : IXMLDOMElement
        {
            public readonly XmlElement Element;

            public DOMElement(XmlElement element)
            {
                Element = element;
            }

            public void setAttribute(string name, object value)
            {
                Element.SetAttribute(name, Convert.ToString(value));
            }

            public object getAttribute(string name)
            {
                return Element.HasAttribute(name) ? (object)Element.GetAttribute(name) : DBNull.Value;
            }
        }
    }

    public class XMLHTTPClass
    {
        private string method;
        private string url;

        public int readyState { get; private set; }

        public string responseText { get; private set; }

        /// <summary>
        /// varAsync, bstrUser and bstrPassword are ignored here, so send always blocks and sends no
        /// credentials, unlike MSXML's XMLHTTP, which returns at once from an asynchronous send and
        /// authenticates with the given user and password.
        /// </summary>
        public void open(string bstrMethod, string bstrUrl, object varAsync, object bstrUser, object bstrPassword)
        {
            method = bstrMethod;
            url = bstrUrl;
            readyState = 1;
        }

        /// <summary>Sends synchronously; an HTTP error status still gives its body as responseText.</summary>
        public void send(object varBody)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            string body = Convert.ToString(varBody);
            if (!string.IsNullOrEmpty(body))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "text/xml; charset=utf-8";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                responseText = reader.ReadToEnd();
            }
            readyState = 4;
        }
    }
}
