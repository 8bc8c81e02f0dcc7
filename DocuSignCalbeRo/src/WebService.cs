/*
 * Talks to the server by posting XML documents over HTTP and reading XML replies. Each public
 * WebService call builds a request. CallWebService stamps the client id and version onto the
 * request's root, posts it to ServerUrl + "/WebServices.aspx?r=" + the method name, and parses the
 * reply. Callers treat a root Status of "Ok" as success and otherwise throw WebServiceException
 * with the reply's Reason text. PrintJobInfo carries a print job's id, names and a content type
 * taken from the document name, plus a document id that must be non-empty when set.
 */
using System;
using MSXML2;
using DocuSign.CalbeRo.Common;

namespace DocuSign.CalbeRo
{
	[Serializable]
	public class WebServiceException : Exception
	{
		public WebServiceException(string message) : base(message)
		{ }
	}

	public class PrintJobInfo
	{
		private int jobId;
		private string documentName;
		private string fileName;
		private string documentId;
		private string contentType;

		public PrintJobInfo(int jobId, string documentName, string fileName)
		{
			this.jobId = jobId;
			this.documentName = documentName;
			this.fileName = fileName;

			// The content type is the text after the last dot, falling back to "pdf" when there is
			// no dot or that text is over 3 characters. For example, "scan.tif" gives "tif",
			// "report.docx" gives "pdf", and "name." gives an empty string.
			int dotIndex = documentName.LastIndexOf('.');

			if (dotIndex > -1)
			{
				contentType = documentName.Substring(dotIndex + 1);
				if (contentType.Length > 3)
				{
					// content type too long, assume no file type
					contentType = "pdf";
				}
			}
			else
			{
				contentType = "pdf";
			}
		}

		public int JobID
		{
			get { return this.jobId; }
		}

		public string DocumentName
		{
			get { return this.documentName; }
		}

		public string FileName
		{
			get { return this.fileName; }
		}

		public string DocumentId
		{
			get { return this.documentId; }
			// Null or empty values throw, so documentId stays null until a real id is assigned,
			// and ToString then prints it blank.
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new WebServiceException("DocumentId is null");
				}
				this.documentId = value;
			}
		}

		public string ContentType
		{
			get { return this.contentType; }
		}

		public override string ToString()
		{
			return "JobID: " + jobId +
				"\r\nDocumentName: " + documentName +
				"\r\nFileName: " + fileName +
				"\r\nDocumentId: " + documentId +
				"\r\nContentType: " + contentType;
		}
	}

	class WebService
	{
		/// <summary>
		/// Supplies ServerUrl and DesktopClientId for every request.
		/// </summary>
		RegistrySettings registrySettings;

		public WebService(RegistrySettings registrySettings)
		{
			this.registrySettings = registrySettings;
		}

		// test web server connectivity
		public bool Ping()
		{
			// Any failure counts as unreachable: a non-"Ok" status gives false, and any exception,
			// including the offline check or an unparsable reply, is written to the console and
			// also gives false.
			try
			{
				FreeThreadedDOMDocumentClass response = CallWebService("Ping", null);
				if ("Ok".Equals(response.documentElement.getAttribute("Status")))
				{
					return true;
				}
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
			}
			return false;
		}

		// return the minimum client version
		public string GetMinimumClientVersion()
		{
			// Unlike Ping, exceptions from CallWebService reach the caller here.
			FreeThreadedDOMDocumentClass response = CallWebService("GetMinimumClientVersion", null);
			if ("Ok".Equals(response.documentElement.getAttribute("Status")))
			{
				return response.documentElement.getAttribute("MinimumClientVersion").ToString();
			}
			throw new WebServiceException("Server did not return minimum client version.\r\n" + GetFriendlyErrorMessage(response));
		}

		public string GetClientId()
		{
			FreeThreadedDOMDocumentClass response = CallWebService("GetClientId", null);
			if ("Ok".Equals(response.documentElement.getAttribute("Status")))
			{
				return response.documentElement.getAttribute("ClientId").ToString();
			}
			throw new WebServiceException("Server did not return client id.\r\n" + GetFriendlyErrorMessage(response));
		}

		// open document for upload and return id
		public string GetDocumentId(string documentName)
		{
			// Only DocumentName is set here; CallWebService adds ClientId and ClientVersion to
			// this same DocumentData root.
			FreeThreadedDOMDocumentClass requestDoc = new FreeThreadedDOMDocumentClass();
			IXMLDOMElement requestElement = requestDoc.createElement("DocumentData");
			requestElement.setAttribute("DocumentName", documentName);
			requestDoc.appendChild(requestElement);

			FreeThreadedDOMDocumentClass response = CallWebService("AddDocument", requestDoc);

			if ("Ok".Equals(response.documentElement.getAttribute("Status")))
			{
				return response.documentElement.getAttribute("DocumentId").ToString();
			}
			throw new WebServiceException(GetFriendlyErrorMessage(response));
		}

		public void ClosePDFDocument(string documentId)
		{
			FreeThreadedDOMDocumentClass requestDoc = new FreeThreadedDOMDocumentClass();
			IXMLDOMElement requestElement = requestDoc.createElement("DocumentData");
			requestElement.setAttribute("DocumentId", documentId);
			requestDoc.appendChild(requestElement);

			FreeThreadedDOMDocumentClass response = CallWebService("ClosePDFDocument", requestDoc);

			if (!"Ok".Equals(response.documentElement.getAttribute("Status")))
			{
				// The message starts with the DOCUMENT_NOT_FOUND text, followed by the server's
				// reason.
				throw new WebServiceException(InternetConnectionState.DOCUMENT_NOT_FOUND + "\r\n" + GetFriendlyErrorMessage(response));
			}
		}

		public FreeThreadedDOMDocumentClass CallWebService(string webServiceMethodName,
			FreeThreadedDOMDocumentClass requestXmlData)
		{
			if (requestXmlData == null)
			{
				// With no request given, a bare ClientIdData root is created so the id and version
				// attributes below have an element to go on.
				requestXmlData = new FreeThreadedDOMDocumentClass();
				IXMLDOMElement rootElem = requestXmlData.createElement("ClientIdData");
				requestXmlData.appendChild(rootElem);
			}
			requestXmlData.documentElement.setAttribute("ClientId", registrySettings.DesktopClientId);
			requestXmlData.documentElement.setAttribute("ClientVersion", RegistrySettings.DesktopClientVersion);

			// The offline check comes before any URI is built or anything is sent.
			if (!InternetConnectionState.IsNetConnectOnline)
				throw new WebServiceException(InternetConnectionState.INET_CONNECTION_FAILED_MSG);

			Uri webServiceUri = new Uri(registrySettings.ServerUrl + "/WebServices.aspx?r=" + webServiceMethodName);

			XMLHTTPClass httpRequest = new XMLHTTPClass();
			// The third argument false makes the call synchronous, and the loop below spins until
			// readyState reaches 4, the completed state, before the reply is read.
			httpRequest.open("POST", webServiceUri.ToString(), false, null, null);
			httpRequest.send(requestXmlData.xml);

			while (httpRequest.readyState != 4)
			{
				// wait...
			}

			FreeThreadedDOMDocumentClass responseDoc = new FreeThreadedDOMDocumentClass();
			// Callers read documentElement, so a reply that does not parse into a document with a
			// root is reported here.
			if (!responseDoc.loadXML(httpRequest.responseText))
				throw new WebServiceException("Unknown error. Server response could not be parsed.");

			return responseDoc;
		}

		public string GetFullErrorMessage(FreeThreadedDOMDocumentClass errorXmlDocument)
		{
			string errorMessage = "";
			// Builds one line per attribute, such as "Status:Error\r\nErrorCode:12\r\nReason:Bad
			// id\r\n".
			string[] errorAttributes = new string[] { "Status", "ErrorCode", "Reason" };
			foreach (string attribute in errorAttributes)
			{
				errorMessage += attribute + ":"
					+ errorXmlDocument.documentElement.getAttribute(attribute) + "\r\n";
			}
			if (string.IsNullOrEmpty(errorMessage))
			{
				errorMessage = "Unknown error. Server response could not be parsed.";
			}
			return errorMessage;
		}

		public string GetFriendlyErrorMessage(FreeThreadedDOMDocumentClass errorXmlDocument)
		{
			// An empty Reason is replaced by the generic message, so callers never throw with only
			// a blank reason.
			string reason = errorXmlDocument.documentElement.getAttribute("Reason").ToString();
			if (string.IsNullOrEmpty(reason))
			{
				reason = "Unknown error. Server response could not be parsed.";
			}
			return reason;
		}
	}

	public delegate void UploadCancelledDelegate();
}
