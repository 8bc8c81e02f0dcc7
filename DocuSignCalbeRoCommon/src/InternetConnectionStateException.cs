/*
 * Exception whose Message is rebuilt on every read from GetNetConnectString, so it describes the
 * connection state when read.
 */
using System;

namespace DocuSign.CalbeRo.Common
{
    public class InternetConnectionStateException : ApplicationException
    {
        public override String Message
        {
            get { return InternetConnectionState.GetNetConnectString;}

        }
       
        public InternetConnectionStateException()
        {
            
        }
    }
  
}
