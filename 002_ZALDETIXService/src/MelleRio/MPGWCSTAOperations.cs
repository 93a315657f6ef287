using System;
using System.Web.Services;
using System.Diagnostics;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.ComponentModel;

namespace MelleRio {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="MPGWCSTAOperations_v1_1SoapBinding", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
    public class MPGWCSTAOperations : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback RequestSystemStatusOperationCompleted;
        
        private System.Threading.SendOrPostCallback MonitorStartVNOperationCompleted;
        
        private System.Threading.SendOrPostCallback MonitorStartLineOperationCompleted;
        
        private System.Threading.SendOrPostCallback MonitorStopOperationCompleted;
        
        private System.Threading.SendOrPostCallback SingleStepTransferCallOperationCompleted;
        
        private System.Threading.SendOrPostCallback AlternateCallOperationCompleted;
        
        private System.Threading.SendOrPostCallback ConsultationCallOperationCompleted;
        
        private System.Threading.SendOrPostCallback HoldCallOperationCompleted;
        
        private System.Threading.SendOrPostCallback MakeCallOperationCompleted;
        
        private System.Threading.SendOrPostCallback RetrieveCallOperationCompleted;
        
        private System.Threading.SendOrPostCallback TransferCallOperationCompleted;
        
        private System.Threading.SendOrPostCallback ClearConnectionOperationCompleted;
        
        private System.Threading.SendOrPostCallback SetAgentStateOperationCompleted;
        
        private System.Threading.SendOrPostCallback SetRouteingModeOperationCompleted;
        
        /// <remarks/>
        public MPGWCSTAOperations() {
            this.Url = "http://203.0.113.10:8080/MPGateway/services/MPGWCSTAOperations_v1_1";
        }
        
        /// <remarks/>
        public event RequestSystemStatusCompletedEventHandler RequestSystemStatusCompleted;
        
        /// <remarks/>
        public event MonitorStartVNCompletedEventHandler MonitorStartVNCompleted;
        
        /// <remarks/>
        public event MonitorStartLineCompletedEventHandler MonitorStartLineCompleted;
        
        /// <remarks/>
        public event MonitorStopCompletedEventHandler MonitorStopCompleted;
        
        /// <remarks/>
        public event SingleStepTransferCallCompletedEventHandler SingleStepTransferCallCompleted;
        
        /// <remarks/>
        public event AlternateCallCompletedEventHandler AlternateCallCompleted;
        
        /// <remarks/>
        public event ConsultationCallCompletedEventHandler ConsultationCallCompleted;
        
        /// <remarks/>
        public event HoldCallCompletedEventHandler HoldCallCompleted;

        /// <remarks/>
        public event MakeCallCompletedEventHandler MakeCallCompleted;

        /// <remarks/>
        public event RetrieveCallCompletedEventHandler RetrieveCallCompleted;

        /// <remarks/>
        public event TransferCallCompletedEventHandler TransferCallCompleted;

        /// <remarks/>
        public event ClearConnectionCompletedEventHandler ClearConnectionCompleted;
        
        /// <remarks/>
        public event SetAgentStateCompletedEventHandler SetAgentStateCompleted;
        
        /// <remarks/>
        public event SetRouteingModeCompletedEventHandler SetRouteingModeCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/RequestSystemStatus", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("requestSystemStatusResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public RequestSystemStatusResponse RequestSystemStatus([System.Xml.Serialization.XmlElementAttribute("requestSystemStatus", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] RequestSystemStatus requestSystemStatus1) {
            object[] results = this.Invoke("RequestSystemStatus", new object[] {
                        requestSystemStatus1});
            return ((RequestSystemStatusResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginRequestSystemStatus(RequestSystemStatus requestSystemStatus1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("RequestSystemStatus", new object[] {
                        requestSystemStatus1}, callback, asyncState);
        }
        
        /// <remarks/>
        public RequestSystemStatusResponse EndRequestSystemStatus(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((RequestSystemStatusResponse)(results[0]));
        }
        
        /// <remarks/>
        public void RequestSystemStatusAsync(RequestSystemStatus requestSystemStatus1) {
            this.RequestSystemStatusAsync(requestSystemStatus1, null);
        }
        
        /// <remarks/>
        public void RequestSystemStatusAsync(RequestSystemStatus requestSystemStatus1, object userState) {
            if ((this.RequestSystemStatusOperationCompleted == null)) {
                this.RequestSystemStatusOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRequestSystemStatusOperationCompleted);
            }
            this.InvokeAsync("RequestSystemStatus", new object[] {
                        requestSystemStatus1}, this.RequestSystemStatusOperationCompleted, userState);
        }
        
        private void OnRequestSystemStatusOperationCompleted(object arg) {
            if ((this.RequestSystemStatusCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.RequestSystemStatusCompleted(this, new RequestSystemStatusCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/MonitorStart", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        public void MonitorStartVN([System.Xml.Serialization.XmlArrayItemAttribute("vns", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=false)] [System.Xml.Serialization.XmlArrayAttribute("monitorStartVN", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] string[] monitorStartVN1) {
            this.Invoke("MonitorStartVN", new object[] {
                        monitorStartVN1});
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginMonitorStartVN(string[] monitorStartVN1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("MonitorStartVN", new object[] {
                        monitorStartVN1}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndMonitorStartVN(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <remarks/>
        public void MonitorStartVNAsync(string[] monitorStartVN1) {
            this.MonitorStartVNAsync(monitorStartVN1, null);
        }
        
        /// <remarks/>
        public void MonitorStartVNAsync(string[] monitorStartVN1, object userState) {
            if ((this.MonitorStartVNOperationCompleted == null)) {
                this.MonitorStartVNOperationCompleted = new System.Threading.SendOrPostCallback(this.OnMonitorStartVNOperationCompleted);
            }
            this.InvokeAsync("MonitorStartVN", new object[] {
                        monitorStartVN1}, this.MonitorStartVNOperationCompleted, userState);
        }
        
        private void OnMonitorStartVNOperationCompleted(object arg) {
            if ((this.MonitorStartVNCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.MonitorStartVNCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/MonitorStart", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        public void MonitorStartLine([System.Xml.Serialization.XmlElementAttribute("monitorStartLine", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] MonitorStartLine monitorStartLine1) {
            this.Invoke("MonitorStartLine", new object[] {
                        monitorStartLine1});
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginMonitorStartLine(MonitorStartLine monitorStartLine1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("MonitorStartLine", new object[] {
                        monitorStartLine1}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndMonitorStartLine(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <remarks/>
        public void MonitorStartLineAsync(MonitorStartLine monitorStartLine1) {
            this.MonitorStartLineAsync(monitorStartLine1, null);
        }
        
        /// <remarks/>
        public void MonitorStartLineAsync(MonitorStartLine monitorStartLine1, object userState) {
            if ((this.MonitorStartLineOperationCompleted == null)) {
                this.MonitorStartLineOperationCompleted = new System.Threading.SendOrPostCallback(this.OnMonitorStartLineOperationCompleted);
            }
            this.InvokeAsync("MonitorStartLine", new object[] {
                        monitorStartLine1}, this.MonitorStartLineOperationCompleted, userState);
        }
        
        private void OnMonitorStartLineOperationCompleted(object arg) {
            if ((this.MonitorStartLineCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.MonitorStartLineCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/MonitorStop", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        public void MonitorStop() {
            this.Invoke("MonitorStop", new object[0]);
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginMonitorStop(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("MonitorStop", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public void EndMonitorStop(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <remarks/>
        public void MonitorStopAsync() {
            this.MonitorStopAsync(null);
        }
        
        /// <remarks/>
        public void MonitorStopAsync(object userState) {
            if ((this.MonitorStopOperationCompleted == null)) {
                this.MonitorStopOperationCompleted = new System.Threading.SendOrPostCallback(this.OnMonitorStopOperationCompleted);
            }
            this.InvokeAsync("MonitorStop", new object[0], this.MonitorStopOperationCompleted, userState);
        }
        
        private void OnMonitorStopOperationCompleted(object arg) {
            if ((this.MonitorStopCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.MonitorStopCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/SingleStepTransferCall", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("singleStepTransferCallResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public SingleStepTransferCallResponse SingleStepTransferCall([System.Xml.Serialization.XmlElementAttribute("singleStepTransferCall", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] SingleStepTransferCall singleStepTransferCall1) {
            object[] results = this.Invoke("SingleStepTransferCall", new object[] {
                        singleStepTransferCall1});
            return ((SingleStepTransferCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSingleStepTransferCall(SingleStepTransferCall singleStepTransferCall1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("SingleStepTransferCall", new object[] {
                        singleStepTransferCall1}, callback, asyncState);
        }
        
        /// <remarks/>
        public SingleStepTransferCallResponse EndSingleStepTransferCall(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((SingleStepTransferCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public void SingleStepTransferCallAsync(SingleStepTransferCall singleStepTransferCall1) {
            this.SingleStepTransferCallAsync(singleStepTransferCall1, null);
        }
        
        /// <remarks/>
        public void SingleStepTransferCallAsync(SingleStepTransferCall singleStepTransferCall1, object userState) {
            if ((this.SingleStepTransferCallOperationCompleted == null)) {
                this.SingleStepTransferCallOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSingleStepTransferCallOperationCompleted);
            }
            this.InvokeAsync("SingleStepTransferCall", new object[] {
                        singleStepTransferCall1}, this.SingleStepTransferCallOperationCompleted, userState);
        }
        
        private void OnSingleStepTransferCallOperationCompleted(object arg) {
            if ((this.SingleStepTransferCallCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SingleStepTransferCallCompleted(this, new SingleStepTransferCallCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/AlternateCall", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("alternateCallResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public AlternateCallResponse AlternateCall([System.Xml.Serialization.XmlElementAttribute("alternateCall", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] AlternateCall alternateCall1) {
            object[] results = this.Invoke("AlternateCall", new object[] {
                        alternateCall1});
            return ((AlternateCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginAlternateCall(AlternateCall alternateCall1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("AlternateCall", new object[] {
                        alternateCall1}, callback, asyncState);
        }
        
        /// <remarks/>
        public AlternateCallResponse EndAlternateCall(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((AlternateCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public void AlternateCallAsync(AlternateCall alternateCall1) {
            this.AlternateCallAsync(alternateCall1, null);
        }
        
        /// <remarks/>
        public void AlternateCallAsync(AlternateCall alternateCall1, object userState) {
            if ((this.AlternateCallOperationCompleted == null)) {
                this.AlternateCallOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAlternateCallOperationCompleted);
            }
            this.InvokeAsync("AlternateCall", new object[] {
                        alternateCall1}, this.AlternateCallOperationCompleted, userState);
        }
        
        private void OnAlternateCallOperationCompleted(object arg) {
            if ((this.AlternateCallCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AlternateCallCompleted(this, new AlternateCallCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/ConsultationCall", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("consultationCallResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public ConsultationCallResponse ConsultationCall([System.Xml.Serialization.XmlElementAttribute("consultationCall", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] ConsultationCall consultationCall1) {
            object[] results = this.Invoke("ConsultationCall", new object[] {
                        consultationCall1});
            return ((ConsultationCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginConsultationCall(ConsultationCall consultationCall1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ConsultationCall", new object[] {
                        consultationCall1}, callback, asyncState);
        }
        
        /// <remarks/>
        public ConsultationCallResponse EndConsultationCall(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ConsultationCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public void ConsultationCallAsync(ConsultationCall consultationCall1) {
            this.ConsultationCallAsync(consultationCall1, null);
        }
        
        /// <remarks/>
        public void ConsultationCallAsync(ConsultationCall consultationCall1, object userState) {
            if ((this.ConsultationCallOperationCompleted == null)) {
                this.ConsultationCallOperationCompleted = new System.Threading.SendOrPostCallback(this.OnConsultationCallOperationCompleted);
            }
            this.InvokeAsync("ConsultationCall", new object[] {
                        consultationCall1}, this.ConsultationCallOperationCompleted, userState);
        }
        
        private void OnConsultationCallOperationCompleted(object arg) {
            if ((this.ConsultationCallCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ConsultationCallCompleted(this, new ConsultationCallCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/HoldCall", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("holdCallResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public HoldCallResponse HoldCall([System.Xml.Serialization.XmlElementAttribute("holdCall", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] HoldCall holdCall1) {
            object[] results = this.Invoke("HoldCall", new object[] {
                        holdCall1});
            return ((HoldCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginHoldCall(HoldCall holdCall1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("HoldCall", new object[] {
                        holdCall1}, callback, asyncState);
        }
        
        /// <remarks/>
        public HoldCallResponse EndHoldCall(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((HoldCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public void HoldCallAsync(HoldCall holdCall1) {
            this.HoldCallAsync(holdCall1, null);
        }
        
        /// <remarks/>
        public void HoldCallAsync(HoldCall holdCall1, object userState) {
            if ((this.HoldCallOperationCompleted == null)) {
                this.HoldCallOperationCompleted = new System.Threading.SendOrPostCallback(this.OnHoldCallOperationCompleted);
            }
            this.InvokeAsync("HoldCall", new object[] {
                        holdCall1}, this.HoldCallOperationCompleted, userState);
        }
        
        private void OnHoldCallOperationCompleted(object arg) {
            if ((this.HoldCallCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.HoldCallCompleted(this, new HoldCallCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/MakeCall", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("makeCallResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public MakeCallResponse MakeCall([System.Xml.Serialization.XmlElementAttribute("makeCall", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] MakeCall makeCall1) {
            object[] results = this.Invoke("MakeCall", new object[] {
                        makeCall1});
            return ((MakeCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginMakeCall(MakeCall makeCall1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("MakeCall", new object[] {
                        makeCall1}, callback, asyncState);
        }
        
        /// <remarks/>
        public MakeCallResponse EndMakeCall(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((MakeCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public void MakeCallAsync(MakeCall makeCall1) {
            this.MakeCallAsync(makeCall1, null);
        }
        
        /// <remarks/>
        public void MakeCallAsync(MakeCall makeCall1, object userState) {
            if ((this.MakeCallOperationCompleted == null)) {
                this.MakeCallOperationCompleted = new System.Threading.SendOrPostCallback(this.OnMakeCallOperationCompleted);
            }
            this.InvokeAsync("MakeCall", new object[] {
                        makeCall1}, this.MakeCallOperationCompleted, userState);
        }
        
        private void OnMakeCallOperationCompleted(object arg) {
            if ((this.MakeCallCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.MakeCallCompleted(this, new MakeCallCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/RetrieveCall", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("retrieveCallResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public RetrieveCallResponse RetrieveCall([System.Xml.Serialization.XmlElementAttribute("retrieveCall", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] RetrieveCall retrieveCall1) {
            object[] results = this.Invoke("RetrieveCall", new object[] {
                        retrieveCall1});
            return ((RetrieveCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginRetrieveCall(RetrieveCall retrieveCall1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("RetrieveCall", new object[] {
                        retrieveCall1}, callback, asyncState);
        }
        
        /// <remarks/>
        public RetrieveCallResponse EndRetrieveCall(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((RetrieveCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public void RetrieveCallAsync(RetrieveCall retrieveCall1) {
            this.RetrieveCallAsync(retrieveCall1, null);
        }
        
        /// <remarks/>
        public void RetrieveCallAsync(RetrieveCall retrieveCall1, object userState) {
            if ((this.RetrieveCallOperationCompleted == null)) {
                this.RetrieveCallOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRetrieveCallOperationCompleted);
            }
            this.InvokeAsync("RetrieveCall", new object[] {
                        retrieveCall1}, this.RetrieveCallOperationCompleted, userState);
        }
        
        private void OnRetrieveCallOperationCompleted(object arg) {
            if ((this.RetrieveCallCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.RetrieveCallCompleted(this, new RetrieveCallCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/TransferCall", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("transferCallResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public TransferCallResponse TransferCall([System.Xml.Serialization.XmlElementAttribute("transferCall", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] TransferCall transferCall1) {
            object[] results = this.Invoke("TransferCall", new object[] {
                        transferCall1});
            return ((TransferCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginTransferCall(TransferCall transferCall1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("TransferCall", new object[] {
                        transferCall1}, callback, asyncState);
        }
        
        /// <remarks/>
        public TransferCallResponse EndTransferCall(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((TransferCallResponse)(results[0]));
        }
        
        /// <remarks/>
        public void TransferCallAsync(TransferCall transferCall1) {
            this.TransferCallAsync(transferCall1, null);
        }
        
        /// <remarks/>
        public void TransferCallAsync(TransferCall transferCall1, object userState) {
            if ((this.TransferCallOperationCompleted == null)) {
                this.TransferCallOperationCompleted = new System.Threading.SendOrPostCallback(this.OnTransferCallOperationCompleted);
            }
            this.InvokeAsync("TransferCall", new object[] {
                        transferCall1}, this.TransferCallOperationCompleted, userState);
        }
        
        private void OnTransferCallOperationCompleted(object arg) {
            if ((this.TransferCallCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.TransferCallCompleted(this, new TransferCallCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/ClearConnection", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("clearConnectionResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public ClearConnectionResponse ClearConnection([System.Xml.Serialization.XmlElementAttribute("clearConnection", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] ClearConnection clearConnection1) {
            object[] results = this.Invoke("ClearConnection", new object[] {
                        clearConnection1});
            return ((ClearConnectionResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginClearConnection(ClearConnection clearConnection1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ClearConnection", new object[] {
                        clearConnection1}, callback, asyncState);
        }
        
        /// <remarks/>
        public ClearConnectionResponse EndClearConnection(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ClearConnectionResponse)(results[0]));
        }
        
        /// <remarks/>
        public void ClearConnectionAsync(ClearConnection clearConnection1) {
            this.ClearConnectionAsync(clearConnection1, null);
        }
        
        /// <remarks/>
        public void ClearConnectionAsync(ClearConnection clearConnection1, object userState) {
            if ((this.ClearConnectionOperationCompleted == null)) {
                this.ClearConnectionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnClearConnectionOperationCompleted);
            }
            this.InvokeAsync("ClearConnection", new object[] {
                        clearConnection1}, this.ClearConnectionOperationCompleted, userState);
        }
        
        private void OnClearConnectionOperationCompleted(object arg) {
            if ((this.ClearConnectionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ClearConnectionCompleted(this, new ClearConnectionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/SetAgentState", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("setAgentStateResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public SetAgentStateResponse SetAgentState([System.Xml.Serialization.XmlElementAttribute("setAgentState", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] SetAgentState setAgentState1) {
            object[] results = this.Invoke("SetAgentState", new object[] {
                        setAgentState1});
            return ((SetAgentStateResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSetAgentState(SetAgentState setAgentState1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("SetAgentState", new object[] {
                        setAgentState1}, callback, asyncState);
        }
        
        /// <remarks/>
        public SetAgentStateResponse EndSetAgentState(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((SetAgentStateResponse)(results[0]));
        }
        
        /// <remarks/>
        public void SetAgentStateAsync(SetAgentState setAgentState1) {
            this.SetAgentStateAsync(setAgentState1, null);
        }
        
        /// <remarks/>
        public void SetAgentStateAsync(SetAgentState setAgentState1, object userState) {
            if ((this.SetAgentStateOperationCompleted == null)) {
                this.SetAgentStateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSetAgentStateOperationCompleted);
            }
            this.InvokeAsync("SetAgentState", new object[] {
                        setAgentState1}, this.SetAgentStateOperationCompleted, userState);
        }
        
        private void OnSetAgentStateOperationCompleted(object arg) {
            if ((this.SetAgentStateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SetAgentStateCompleted(this, new SetAgentStateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:v1_1.csta.ws.mpgw.gintel.com/SetRouteingMode", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("setRouteingModeResponse", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")]
        public SetRouteingModeResponse SetRouteingMode([System.Xml.Serialization.XmlElementAttribute("setRouteingMode", Namespace="urn:v1_1.csta.ws.mpgw.gintel.com")] SetRouteingMode setRouteingMode1) {
            object[] results = this.Invoke("SetRouteingMode", new object[] {
                        setRouteingMode1});
            return ((SetRouteingModeResponse)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSetRouteingMode(SetRouteingMode setRouteingMode1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("SetRouteingMode", new object[] {
                        setRouteingMode1}, callback, asyncState);
        }
        
        /// <remarks/>
        public SetRouteingModeResponse EndSetRouteingMode(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((SetRouteingModeResponse)(results[0]));
        }
        
        /// <remarks/>
        public void SetRouteingModeAsync(SetRouteingMode setRouteingMode1) {
            this.SetRouteingModeAsync(setRouteingMode1, null);
        }
        
        /// <remarks/>
        public void SetRouteingModeAsync(SetRouteingMode setRouteingMode1, object userState) {
            if ((this.SetRouteingModeOperationCompleted == null)) {
                this.SetRouteingModeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSetRouteingModeOperationCompleted);
            }
            this.InvokeAsync("SetRouteingMode", new object[] {
                        setRouteingMode1}, this.SetRouteingModeOperationCompleted, userState);
        }
        
        private void OnSetRouteingModeOperationCompleted(object arg) {
            if ((this.SetRouteingModeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SetRouteingModeCompleted(this, new SetRouteingModeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
    }
}
