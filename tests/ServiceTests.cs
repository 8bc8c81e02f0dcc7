using System;
using System.IO;
using DocuSign.CalbeRo;
using DocuSign.CalbeRo.Common;
using MSXML2;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class ServiceTests
    {
        private readonly StandIns standIns;

        public ServiceTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void MemberConsoleRegistersTheClientThenOpensTheConsole()
        {
            using (RunningForm app = RunningForm.NewClient())
            {
                // Open first registers the client, which the server records as
                // clients/<id>/present, then opens the member console with that id; the log pairs
                // the URL with status 200.
                app.Click("openToolStripMenuItem");
                string consoleUrl = "http://localhost/member/MemberConsole.aspx?d=";
                StandIns.WaitFor(() => standIns.BrowserLogText().Contains(consoleUrl), "the member console to open");
                // A fresh settings instance reads the stored id, showing it was saved and not only
                // held in memory.
                string clientId = RegistrySettings.CreateInstance(null).DesktopClientId;
                Assert.False(string.IsNullOrEmpty(clientId));
                Assert.Contains(consoleUrl + clientId + " 200", standIns.BrowserLogText());
                Assert.True(File.Exists(Path.Combine(standIns.ServerFolder, "clients", clientId, "present")));
            }
        }

        [Fact]
        public void WebServiceCallsAndTheirErrors()
        {
            Assert.False(new WebService(RegistrySettings.CreateInstance(new[] { "test" })).Ping());
            WebService webService = new WebService(RegistrySettings.CreateInstance(new[] { "local" }));
            Assert.True(webService.Ping());
            Assert.Equal(StandIns.MinimumClientVersion, webService.GetMinimumClientVersion());

            FreeThreadedDOMDocumentClass request = new FreeThreadedDOMDocumentClass();
            IXMLDOMElement chunk = request.createElement("ChunkData");
            chunk.setAttribute("DocumentId", "unknown");
            request.appendChild(chunk);
            // A chunk for an unknown document makes the server answer with an error response
            // rather than an exception; the friendly message is its Reason, and the full message
            // lists Status, ErrorCode and Reason, each line ended by CRLF.
            FreeThreadedDOMDocumentClass error = webService.CallWebService("AddPDFChunk", request);
            Assert.Equal("Document unknown was not found.", webService.GetFriendlyErrorMessage(error));
            Assert.Equal("Status:Error\r\nErrorCode:DocumentNotFound\r\nReason:Document unknown was not found.\r\n",
                         webService.GetFullErrorMessage(error));
            FreeThreadedDOMDocumentClass noReason = new FreeThreadedDOMDocumentClass();
            // An error response without a Reason gives the fixed unknown-error text.
            noReason.loadXML("<Response Status=\"Error\"/>");
            Assert.Equal("Unknown error. Server response could not be parsed.", webService.GetFriendlyErrorMessage(noReason));

            // ClosePDFDocument throws instead, its message starting with a spaced-out form of the
            // error code followed by the reason.
            WebServiceException notFound = Assert.Throws<WebServiceException>(() => webService.ClosePDFDocument("unknown"));
            Assert.StartsWith("Document Not Found\r\nDocument unknown was not found.", notFound.Message);
        }
    }
}
