/*
 * Client proxy for a SOAP service with three operations: submitting an exception report, uploading
 * a debug file, and an echo call. Each operation has a blocking method and a Begin/End pair. All
 * of them pack their arguments into an object array and pass it to the base
 * SoapHttpClientProtocol, which sends the call as document/literal wrapped SOAP to Url. Replies
 * come back as an object array whose first element holds the return value.
 */
namespace MIROTOR.WebServices.Support {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ExceptionReportingSoap", Namespace="http://tempuri.org/")]
    public class ExceptionReporting : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public ExceptionReporting() {
            // Default endpoint set at construction; assign Url afterwards to send calls to a
            // different server.
            this.Url = "http://support.example/WebServices/Support/ExceptionReporting.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/SubmitException", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SubmitException(string customer, string application, string userName, string usersNotes, System.DateTime timeStampUtc, string severity, string exceptionType, string exceptionSource, string exceptionMessage, string exceptionDetails) {
            // The array order must match the parameter order of the operation, since elements are
            // mapped to parameters by position; timeStampUtc is sent as given, with no conversion
            // to UTC here.
            object[] results = this.Invoke("SubmitException", new object[] {
                        customer,
                        application,
                        userName,
                        usersNotes,
                        timeStampUtc,
                        severity,
                        exceptionType,
                        exceptionSource,
                        exceptionMessage,
                        exceptionDetails});
            // The int reply is the first result element; SOAP faults surface as exceptions from
            // Invoke rather than as a return value.
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSubmitException(string customer, string application, string userName, string usersNotes, System.DateTime timeStampUtc, string severity, string exceptionType, string exceptionSource, string exceptionMessage, string exceptionDetails, System.AsyncCallback callback, object asyncState) {
            // Returns at once; pass the IAsyncResult to EndSubmitException to get the int or any
            // fault raised by the call.
            return this.BeginInvoke("SubmitException", new object[] {
                        customer,
                        application,
                        userName,
                        usersNotes,
                        timeStampUtc,
                        severity,
                        exceptionType,
                        exceptionSource,
                        exceptionMessage,
                        exceptionDetails}, callback, asyncState);
        }
        
        /// <remarks/>
        public int EndSubmitException(System.IAsyncResult asyncResult) {
            // Must receive the IAsyncResult that BeginSubmitException returned on this proxy.
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/SubmitDebugInfo", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SubmitDebugInfo(string customer, string application, string userName, System.DateTime timeStampUtc, string debugInfoDescription, string debugInfoFilename, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] debugInfo) {
            // debugInfo is sent as a base64Binary element, so the payload grows by about a third;
            // for example, 3,000 bytes become 4,000 characters. No result is read because the
            // operation returns nothing.
            this.Invoke("SubmitDebugInfo", new object[] {
                        customer,
                        application,
                        userName,
                        timeStampUtc,
                        debugInfoDescription,
                        debugInfoFilename,
                        debugInfo});
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSubmitDebugInfo(string customer, string application, string userName, System.DateTime timeStampUtc, string debugInfoDescription, string debugInfoFilename, byte[] debugInfo, System.AsyncCallback callback, object asyncState) {
            // Sends the same payload as SubmitDebugInfo; EndSubmitDebugInfo must be called to see
            // completion or failure.
            return this.BeginInvoke("SubmitDebugInfo", new object[] {
                        customer,
                        application,
                        userName,
                        timeStampUtc,
                        debugInfoDescription,
                        debugInfoFilename,
                        debugInfo}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndSubmitDebugInfo(System.IAsyncResult asyncResult) {
            // Only completes the call and rethrows any fault; there is no return value.
            this.EndInvoke(asyncResult);
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/EchoIP", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string EchoIP() {
            // Sends an empty parameter list and returns the string reply.
            object[] results = this.Invoke("EchoIP", new object[0]);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginEchoIP(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("EchoIP", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public string EndEchoIP(System.IAsyncResult asyncResult) {
            // Casts the first result to string; call it with the IAsyncResult from BeginEchoIP.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }
}
