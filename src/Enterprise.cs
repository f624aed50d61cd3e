/*
 * Drives one request/response exchange with a gateway through a small state machine. A certificate
 * ID, given by the caller or taken from the gateway's default, creates a VxmlWriter, and the
 * request is then built with prepare/openElement/setTag/setAttribute/closeElement calls.
 * execute(), or executeAsync() followed by fetch(), turns the writer into a VxmlReader whose
 * result fields and tags can then be read. ensureState guards each public call against the current
 * stage, and reset() rebuilds the writer so the same instance can send another request. Some names
 * are translated between the older and VXml2 formats as requests are written and responses read,
 * and Track2 session keys are fetched separately and cached per gateway and mode.
 */
using System;
using melnoLia.Client.Internal;

namespace melnoLia.Client
{
    public class Enterprise
    {
        /// <summary>
        /// States run Reset, then CertificateSetAndConstructXml once a writer exists, then Executed
        /// once a reader exists; CertificateSetAndSetXml is entered only through setXml.
        /// </summary>
        private enum EnterpriseState { Reset = 1, CertificateSetAndConstructXml, CertificateSetAndSetXml, Executed };
        private EnterpriseState currentState;
        private Guid certificateID;
        private string certificatePath;
        private string certificateFile;
        private string certificatePassword;
        /// <summary>
        /// The writer lives from certificate setup until execution hands it off, and the reader
        /// exists only after execute() or fetch(); the field checks in ensureState rely on these
        /// nulls.
        /// </summary>
        private VxmlWriter vxmlWriter;
        private VxmlReader vxmlReader;
        /// <summary>
        /// Async path: the delegate wraps the writer's Execute and asyncResult tracks the pending
        /// call, and both stay set until fetch() ends the call, which is how mustWait and fetch
        /// detect a pending executeAsync.
        /// </summary>
        private AsyncExecuteDelegate asyncExec;
        private IAsyncResult asyncResult;

        private string gateway;

        /// <summary>
        /// Set by fetch(); it blocks a second fetch for the same execution and is what isEOF
        /// reports, and reset() clears it.
        /// </summary>
        private bool fetchCalled;

        /// <summary>
        /// Checks field-level preconditions first so the error names the missing call, then
        /// requires an exact state match. Example: getTag before execute asks for Executed, finds
        /// vxmlReader null and throws the execute() message before the generic state message.
        /// </summary>
        private void ensureState(EnterpriseState requiredState)
        {
            switch (requiredState)
            {
                case EnterpriseState.Reset:
                    if (currentState != requiredState) 
                        Internal.Logging.LogAndThrow("reset() must be called before this method is allowed");
                    break;
                case EnterpriseState.CertificateSetAndConstructXml:
                    if (vxmlWriter == null) 
                        Internal.Logging.LogAndThrow("setCertificate() must be called before this method is allowed");
                    break;
                case EnterpriseState.CertificateSetAndSetXml:
                    Internal.Logging.LogAndThrow("setXml() must be called before this method is allowed");
                    break;
                case EnterpriseState.Executed:
                    if (vxmlReader == null)
                        Internal.Logging.LogAndThrow("execute() or executeAsync() must be called before this method is allowed");
                    break;
            }
            // Catches the remaining mismatches: a reader from an earlier execute survives setXml,
            // so getTag after setXml passes the field check and fails here on the state.
            if (currentState != requiredState) 
                Internal.Logging.LogAndThrow("Method is not applicable in the currentState (" + currentState.ToString() + ", requires " + requiredState.ToString() + ")");
        }

        /// <summary>
        /// Raised by fetch() after the result is taken; when subscribed, executeAsync also
        /// registers a callback that calls fetch() on the thread that finished the request.
        /// </summary>
        public event EnterpriseEventHandler OnExecuteCompleted;

// ------------------------------------------------------------------------
// PUBLIC METHODS

        public Enterprise() 
        {
            // Leaves the object in Reset with no writer until a certificate ID is set or a request
            // method falls back to the gateway default.
            reset();
        }

        /// <summary>
        /// Passed to the writer's Execute to choose which outcomes raise a ResultException; this
        /// default applies when no constructor sets it.
        /// </summary>
        private ResultExceptionAction resultExceptionAction = ResultExceptionAction.ResultExceptionOnGeneralError;

        public Enterprise(string gateway, string certificateID, ResultExceptionAction resultExceptionAction)
        {
            reset();
            // Gateway is stored before CertificateID because the CertificateID setter reads the
            // gateway's client-authentication setting when it builds the writer.
            this.Gateway = gateway;
            this.CertificateID = certificateID;
            this.ResultExceptionAction = resultExceptionAction;
        }

        public Enterprise(ResultExceptionAction resultExceptionAction)
        {
            reset();
            this.ResultExceptionAction = resultExceptionAction;
        }

        public Enterprise(string gateway, string certificateID)
        {
            reset();
            this.Gateway = gateway;
            this.CertificateID = certificateID;
        }

        public string getClientHome()
        {
            return Internal.VersionHelper.APPDIR;
        }

        // Resets the object, so that it can be used again after an execute() has been called.
        public void reset()
        {
            // The certificate ID survives a reset, so once one is known a new writer is built at
            // once and the state moves on to CertificateSetAndConstructXml; only an instance
            // without a certificate stays in Reset.
            currentState = EnterpriseState.Reset;
            if (vxmlWriter != null)
            {
                vxmlWriter.Dispose();
                vxmlWriter = null;
            }
            vxmlReader = null;
            fetchCalled = false;
            asyncExec = null;
            asyncResult = null;
            if (this.certificateID != Guid.Empty)
            {
                // Client authentication is on only when the gateway setting is "yes" in any letter
                // case; the certificate path, file and password are read here, so changes to them
                // take effect at the next writer build.
                bool clientAuthentication = Internal.CurrentSettings.getClientAuthentication(gateway).ToLower().Equals("yes");                
                vxmlWriter = new VxmlWriter(clientAuthentication, this.certificatePath, this.certificateFile, this.certificatePassword, this.certificateID);
                currentState = EnterpriseState.CertificateSetAndConstructXml;
            }
        }

// ------------------------------------------------------------------------
// PROPERTIES

        public ResultExceptionAction ResultExceptionAction
        {
            set
            {
                this.resultExceptionAction = value;
            }
        }

        public string Gateway
        {
            get
            {
                // Each read resolves the stored name through the settings and writes the result
                // back, so later uses of the field see the resolved name.
                gateway = Internal.CurrentSettings.getGateway(gateway);
                return gateway;
            }
            set
            {
                gateway = value;
            }
        }
        
        public string CertificateID
        {
            set
            {
                // Null or empty input is ignored, leaving any current certificate in place.
                if (value == null || value == string.Empty) return;

                if (this.certificateID == Guid.Empty)
                {
                    // The first assignment needs the Reset state, which holds only while no
                    // certificate has been set, since reset() moves an instance that has one
                    // straight on.
                    ensureState(EnterpriseState.Reset);

                    this.certificateID = Internal.GuidUtils.Guid(value, "CertificateID", true);
                    if (vxmlWriter != null) vxmlWriter.Dispose();

                    bool clientAuthentication = Internal.CurrentSettings.getClientAuthentication(gateway).ToLower().Equals("yes");
                    vxmlWriter = new VxmlWriter(clientAuthentication, this.certificatePath, this.certificateFile, this.certificatePassword, this.certificateID);

                    currentState = EnterpriseState.CertificateSetAndConstructXml;
                }
                else
                {
                    // Setting the same ID again is allowed; any other value throws, even after
                    // reset().
                    if (this.certificateID != Internal.GuidUtils.Guid(value, "CertificateID"))
                        Internal.Logging.LogAndThrow("The CertificateID can only be set once, and cannot be changed thereafter");
                }
            }
        }

        private void setMerchantReference(string merchantReference)
        {
            // VXml2 carries MerchantReference as a child tag; the older format carries it as an
            // attribute.
            if (Internal.CurrentSettings.VXml2) vxmlWriter.SetTag("MerchantReference", merchantReference);
            else vxmlWriter.SetAttribute("MerchantReference", merchantReference);
        }

        private void beforeVxmlWriterPrepare()
        {
            // When no certificate is given, the gateway's default certificate ID is turned into
            // text and fed through the CertificateID setter, so it gets the same parsing and
            // writer setup as a caller-supplied one.
            if (this.certificateID == Guid.Empty && currentState == EnterpriseState.Reset) 
                this.CertificateID = Internal.GuidUtils.Text(Internal.CurrentSettings.getGatewayDefaultCertificateID(this.Gateway));
        }
        
        /// <summary>
        /// Each request starter resolves the certificate, requires the construct stage, then
        /// prepares the root with category, command, parsed application ID and mode; the
        /// transaction ones also write the merchant reference.
        /// </summary>
        public void authorisation(string applicationID, string mode, string merchantReference)
        {
            beforeVxmlWriterPrepare();
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            vxmlWriter.Prepare("Transaction", "Authorisation", Internal.GuidUtils.Guid(applicationID, "ApplicationID"), VxmlWriter.getMode(mode));
            setMerchantReference(merchantReference);
        }

        public void authorisationReversal(string applicationID, string mode, string merchantReference)
        {
            beforeVxmlWriterPrepare();
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            vxmlWriter.Prepare("Transaction", "AuthorisationReversal", Internal.GuidUtils.Guid(applicationID, "ApplicationID"), VxmlWriter.getMode(mode));
            setMerchantReference(merchantReference);
        }

        public void debit(string applicationID, string mode, string merchantReference)
        {
            beforeVxmlWriterPrepare();
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            vxmlWriter.Prepare("Transaction", "Debit", Internal.GuidUtils.Guid(applicationID, "ApplicationID"), VxmlWriter.getMode(mode));
            setMerchantReference(merchantReference);
        }

        public void credit(string applicationID, string mode, string merchantReference)
        {
            beforeVxmlWriterPrepare();
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            vxmlWriter.Prepare("Transaction", "Credit", Internal.GuidUtils.Guid(applicationID, "ApplicationID"), VxmlWriter.getMode(mode));
            setMerchantReference(merchantReference);
        }

        public void enquiryPAN(string applicationID, string mode)
        {
            beforeVxmlWriterPrepare();
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            // VXml2 models the PAN enquiry as its own Enquiry category; the older format keeps it
            // as a Transaction command.
            if (Internal.CurrentSettings.VXml2) vxmlWriter.Prepare("Enquiry", "PAN", Internal.GuidUtils.Guid(applicationID, "ApplicationID"), VxmlWriter.getMode(mode));
            else vxmlWriter.Prepare("Transaction", "EnquiryPAN", Internal.GuidUtils.Guid(applicationID, "ApplicationID"), VxmlWriter.getMode(mode));
        }

        public void ping(string applicationID, string mode)
        {
            beforeVxmlWriterPrepare();
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            vxmlWriter.Prepare("System", "Ping", Internal.GuidUtils.Guid(applicationID, "ApplicationID"), VxmlWriter.getMode(mode));
        }

        /// <summary>
        /// Works outside the request state machine: it neither needs nor changes currentState and
        /// uses its own writer.
        /// </summary>
        public String getTrack2SessionKey(String mode)
        {
            try
            {
                Internal.CurrentSettings.checkExistanceGateway(this.Gateway);

                // Any failure in this try block, including this mode check, reaches the caller
                // rewrapped with the "Error obtaining Track2 Session key:" prefix.
                if (mode != "Test" && mode != "Live") throw new ResultException("Invalid mode [" + mode + "]. Mode can only be 'Test' or 'Live'");

                // Keys are cached per gateway and mode; a non-empty cached value skips the request
                // entirely.
                string result = Internal.CurrentSettings.getTrack2SessionKey(this.gateway, mode);
                if (!String.IsNullOrEmpty(result))
                {
                    // Used cached Session Key
                    return result;
                }

                VxmlTrack2SessionKeyWriter writer = new VxmlTrack2SessionKeyWriter();
                
                writer.GetTrack2SessionKey(mode);

                // Unlike the main request, any unsuccessful result raises an exception here.
                VxmlReader responseReader = writer.Execute(gateway, ResultExceptionAction.ResultExceptionOnUnsuccessful);

                // The cached value joins the key and its MAC with a colon, as "key:mac".
                result = responseReader.GetTag("Track2SessionKey") + ":" + responseReader.GetTag("MACTrack2SessionKey");

                Internal.CurrentSettings.setTrack2SessionKey(this.gateway, mode, result);
                return result;

            }
            catch (Exception e)
            {
                throw new ResultException("Error obtaining Track2 Session key: " + e.Message);
            }
        }

        public void prepare(string category, string command, string applicationID, string mode)
        {
            beforeVxmlWriterPrepare();
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            // Rewrites Transaction/EnquiryPAN to Enquiry/PAN whatever the format setting, unlike
            // enquiryPAN, which does so only under VXml2.
            if (category == "Transaction" && command == "EnquiryPAN")
            {
                category = "Enquiry";
                command = "PAN";
            }
            vxmlWriter.Prepare(category, command, Internal.GuidUtils.Guid(applicationID, "ApplicationID"), VxmlWriter.getMode(mode));
        }

        public void openElement(string elementName)
        {
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            vxmlWriter.OpenElement(elementName);
        }

        public void setAttribute(string attributeName, string attributeValue)
        {
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            // Under VXml2, MerchantReference goes to a tag and Currency is dropped when it is ZAR
            // or empty and rejected otherwise; every other name is written as an attribute.
            if (attributeName == "MerchantReference" && Internal.CurrentSettings.VXml2) vxmlWriter.SetTag(attributeName, attributeValue);
            else if (attributeName == "Currency" && Internal.CurrentSettings.VXml2)
            {
                if (attributeValue != "ZAR" && !string.IsNullOrEmpty(attributeValue)) Internal.Logging.LogAndThrow("Currency is a tag, not an attribute. Currency is no longer a child of Amount.");
            }
            else vxmlWriter.SetAttribute(attributeName, attributeValue);
        }

        public void setTag(string tagName, string tagValue)
        {
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            // VXml2 spells this tag with a capital ZIP, so the older name is renamed before
            // writing.
            if (tagName == "CardZipCode" && Internal.CurrentSettings.VXml2) tagName = "CardZIPCode";
            vxmlWriter.SetTag(tagName, tagValue);
        }

        public void setValue(string val)
        {
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            vxmlWriter.SetValue(val);
        }

        public void closeElement()
        {
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            vxmlWriter.CloseElement();
        }

        public void setXml(string xml)
        {
            // Disabled unless the settings allow it; when allowed, it discards the writer and
            // moves to CertificateSetAndSetXml, which the construct and execute calls then reject.
            if (!Internal.CurrentSettings.AllowSetXml) throw new NotSupportedException();
            if (vxmlWriter != null) 
            {
                vxmlWriter.Dispose();
                vxmlWriter = null;
            }
            currentState = EnterpriseState.CertificateSetAndSetXml;
        }

        public void executeAsync()
        {
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            // The writer's Execute is bound into the delegate and the field cleared, so building
            // calls fail their writer check while the call runs; the state stays at construct
            // until fetch() moves it to Executed.
            asyncExec = new AsyncExecuteDelegate(vxmlWriter.Execute);
            vxmlWriter = null;
            // Without subscribers the caller polls mustWait() and then calls fetch(); with
            // subscribers the callback does the fetch and raises the event, and the delegate is
            // passed as the async state.
            if (OnExecuteCompleted == null) 
            {
                asyncResult = asyncExec.BeginInvoke(gateway, resultExceptionAction, KeepAlive, null, null);
            }
            else
            {
                asyncResult = asyncExec.BeginInvoke(gateway, resultExceptionAction, KeepAlive, new AsyncCallback(ExecuteCallbackMethod), asyncExec);
            }
        }

        private void ExecuteCallbackMethod(IAsyncResult ar)
        {
            fetch();
        }

        public ResultStatus execute()
        {
            ensureState(EnterpriseState.CertificateSetAndConstructXml);
            // Blocks until the response arrives; the writer is handed off and cleared, so a new
            // request needs reset().
            vxmlReader = vxmlWriter.Execute(gateway, resultExceptionAction, KeepAlive);
            vxmlWriter = null;
            currentState = EnterpriseState.Executed;
            return vxmlReader.ResultStatus;
        }

        public bool mustWait()
        {
            // Valid only between executeAsync() and fetch(), since fetch() clears asyncResult.
            if (asyncResult == null) throw new ResultException("mustWait() is only valid after an executeAsync()");
            return !asyncResult.IsCompleted;
        }

        [Obsolete("isEOF is no longer required as only one result set is obtained")]
        public bool isEOF()
        {
            ensureState(EnterpriseState.Executed);
            return fetchCalled;
        }

        public ResultStatus fetch()
        {
            // One fetch per execution: a second call, including a caller's fetch after the event
            // callback has already fetched, throws until reset() clears the flag.
            if (fetchCalled) throw new ResultException("A fetch() was called after the end-of-file was reached");

            if (asyncResult != null)
            {
                if (!asyncResult.IsCompleted)
                {
                    // Blocks on the wait handle; EndInvoke then returns the reader or rethrows any
                    // exception raised inside Execute.
                    asyncResult.AsyncWaitHandle.WaitOne();                    
                }
                vxmlReader = asyncExec.EndInvoke(asyncResult);
                asyncExec = null;
                asyncResult = null;
                // Only at this point does an async execution count as Executed.
                currentState = EnterpriseState.Executed;
            }
            // For the synchronous path this is the only check, so fetch() after execute() just
            // marks the single result as read and raises the event.
            ensureState(EnterpriseState.Executed);
            fetchCalled = true;
            if (OnExecuteCompleted != null) OnExecuteCompleted(this);
            return vxmlReader.ResultStatus;
        }

        private bool keepAlive = true;
        public bool KeepAlive
        {
            get
            {
                // The getter replaces the stored value with the gateway's configured keep-alive on
                // every read, and both execute paths read this getter.
                keepAlive = Internal.CurrentSettings.getGatewayKeepAlive(gateway);
                return keepAlive;
            }
            set
            {
                keepAlive = value;
            }
        }

        /// <summary>
        /// The certificate path, file and password are read only when a writer is built, in the
        /// CertificateID setter and in reset(), so set them before the certificate ID.
        /// </summary>
        public string CertificatePath
        {
            get
            {
                return this.certificatePath;
            }
            set
            {
                this.certificatePath = value;
            }
        }
        
        public string CertificateFile
        {
            get
            {
                return this.certificateFile;
            }
            set
            {
                this.certificateFile = value;
            }
        }

        public string CertificatePassword
        {
            get
            {
                return this.certificatePassword;
            }
            set
            {
                this.certificatePassword = value;
            }
        }

        public string getAttribute(string attributeName)
        {
            ensureState(EnterpriseState.Executed);
            // Currency is read as a tag in either format, and MerchantReference as a tag under
            // VXml2; other names are read as attributes.
            if (Internal.CurrentSettings.VXml2 && attributeName == "MerchantReference" || attributeName == "Currency") return vxmlReader.GetTag(attributeName);
            else return vxmlReader.GetAttribute(attributeName);
        }

        public string getTag(string tagName)
        {
            ensureState(EnterpriseState.Executed);
            // RequestID, Mode and ApplicationID are read as attributes; every other name is read
            // as a tag.
            if (tagName == "RequestID" || tagName == "Mode" || tagName == "ApplicationID") return vxmlReader.GetAttribute(tagName);
            else return vxmlReader.GetTag(tagName);
        }

        public ResultStatus ResultStatus
        {
            get
            {
                ensureState(EnterpriseState.Executed);
                return vxmlReader.ResultStatus;
            }
        }

        [Obsolete("Use ResultCode() instead of ResultNumber()")]
        public string ResultNumber
        {
            get
            {
                ensureState(EnterpriseState.Executed);
                // Returns ResultCode as a decimal string.
                return vxmlReader.ResultCode.ToString();
            }
        }

        public int ResultCode
        {
            get
            {
                ensureState(EnterpriseState.Executed);
                return vxmlReader.ResultCode;
            }
        }

        public string ResultSource
        {
            get
            {
                ensureState(EnterpriseState.Executed);
                return vxmlReader.ResultSource;
            }
        }

        public string ResultDescription
        {
            get
            {
                ensureState(EnterpriseState.Executed);
                return vxmlReader.ResultDescription;   
            }
        }

        public bool ResultPrevious
        {
            get
            {
                ensureState(EnterpriseState.Executed);
                return vxmlReader.ResultPrevious;
            }
        }

        private string getXml()
        {
            ensureState(EnterpriseState.Executed);
            return vxmlReader.GetXml();
        }
        
        public string getLoggableResponse()
        {
            // Returns the raw response XML, so it needs the Executed state.
            return getXml();
        }

        public string getLoggableRequest()
        {
            // Reads from the writer, so it works only while a request is being built, before
            // execute hands the writer off.
            return vxmlWriter.getLoggableRequest();
        }

        [Obsolete("Use getLoggableResponse instead")]
        public string Xml
        {
            get
            {
                return getXml();
            }
            set
            {
                setXml(value);
            }
        }

        /// <summary>
        /// The indexer reads through getTag and writes through setTag, so the same name
        /// translations apply.
        /// </summary>
        public string this[string name]
        {
            get
            {
                return getTag(name);
            }
            set
            {
                setTag(name, value);
            }

        }
    }
}
