using System;
using System.Collections.Generic;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Class to create the relevant service calls for UPS-RS endpoint
    /// </summary>
    public class WorkItemWebClient: DicomWebClient, IWorkItemWebClient
    {
        /// <summary>
        /// The offset for the Query Start Position
        /// </summary>
        private int _offset;

        /// <summary>
        /// The limit for the Query Results
        /// </summary>
        private int _limit = int.MaxValue;

        /// <summary>
        /// Ignore case and protect against final spaces in attribute matching
        /// </summary>
        private bool _useNamesInQuery = true;

        /// <summary>
        /// Include all standard attributes defined by the standard in the results of a query
        /// </summary>
        private bool _includeAll = true;

        /// <summary>
        /// Perform fuzzy matching on name and text attributes in the result of a query
        /// </summary>
        private bool _useFuzzyMatching = false;

        /// <summary>
        /// The Query Start Position
        /// </summary>
        public int Offset
        {
            // Zero or below adds no offset parameter to the query, so the server starts from its
            // first match.
            get => _offset;
            set => _offset = value;
        }

        /// <summary>
        /// The Query Result Maximum limit
        /// </summary>
        public int Limit
        {
            // int.MaxValue means no limit; any smaller value, including zero or a negative one, is
            // sent as "limit=" in Query.
            get => _limit;
            set => _limit = value;
        }

        /// <summary>
        /// Match all query results ignoring cases in names and trailing spaces
        /// </summary>
        public bool UseNamesInQuery
        {
            // Passed to DicomWebClient.Encode for every query and filter attribute in Query and
            // Subscribe.
            get => _useNamesInQuery;
            set=> _useNamesInQuery = value;
        }

        /// <summary>
        /// This attribute, when this flag is set to false, applications should not include any of the standard match attributes defined by UPS RS,
        /// except when present in the query, e.g., scheduled_patient_name
        /// </summary>
        public bool IncludeAll
        {
            // When true, Query always appends "includefield=all"; when false, the parameter is
            // left out.
            get => _includeAll;
            set=> _includeAll = value;
        }

        /// <summary>
        /// Fuzzy Attribute Matching
        /// </summary>
        public bool UseFuzzyMatching
        {
            // Only true adds "fuzzymatching=true"; false sends nothing rather than
            // "fuzzymatching=false".
            get => _useFuzzyMatching;
            set => _useFuzzyMatching = value;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="Destination"></param>
        public WorkItemWebClient(string Destination) : base(Destination)
        {

        }

        #region UPS-RS Create

        /// <summary>
        /// Sends a creation request to the UPS-RS endpoint. The response message SHOULD contain an HTTP Content-Location header with the URI of
        /// the created Workitem: {BaseURL}/workitems/{WorkitemInstanceUID} or {BaseURL}/workitems?{TransactionUID}
        /// Clients SHOULD reference WorkitemInstanceUID or TransactionUID for later interactions with the Workitem.
        /// </summary>
        /// <param name="WorkItem">The Workitem to create</param>
        /// <param name="Encoding">The transfer encoding: Json or Xml</param>
        /// <param name="TransferSyntax">Optional: Binary Bulkdata transfer syntax</param>
        /// <returns></returns>
        public  System.Net.Http.HttpResponseMessage Create(DicomDataSet WorkItem, DicomDataEncoding Encoding = DicomDataEncoding.Json, string TransferSyntax=WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian)
        {
            // The work item is sent as a one-element collection. Binary parts are labelled with
            // TransferSyntax, and non-binary parts with an empty transfer syntax.
            WebContent? content = null;
            content = WebContent.CreateFromDataSets(new DicomDataSetCollection() { WorkItem },
                                        _ => new ContentTypeList(ReturnContentTypeForEncoding(Encoding, TransferSyntax)),
                                        (binary, _) => new ContentTypeList(new ContentType(ContentTypes.MultipartOctetStream.SubType, binary ? TransferSyntax : "", null, true)),
                                        null, null);
          
            System.Net.Http.HttpClientHandler? httpClientHandler = null;

            System.Net.Http.HttpClient httpClient;
            // The prefix test is case-sensitive, so only a lowercase "https" scheme gets the TLS
            // handler below; anything else uses a default HttpClient with no client certificate.
            if (Destination.StartsWith("https"))
            {
                // Only TLS 1.2 is offered, so a server that supports only other protocol versions
                // fails the handshake. Server certificate checks go through the inherited
                // callback.
                httpClientHandler = new System.Net.Http.HttpClientHandler()
                                        {
                                            SslProtocols=System.Security.Authentication.SslProtocols.Tls12,
                                            ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                                        };
                
                // The certificate file is read and decrypted with CertPassword on every call. A
                // wrong path or password throws here, before any request is sent.
                if (!string.IsNullOrEmpty(CertFile))
                {
                    httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    // Revocation checking is turned off whenever a client certificate is supplied.
                    httpClientHandler.CheckCertificateRevocationList = false;
                    // Manual mode makes the handler present the certificate added above instead of
                    // choosing one from the certificate store.
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                }
                // Disposing the client in the finally block also disposes this handler, because
                // the client was given ownership of it.
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            else 
                httpClient = new System.Net.Http.HttpClient();
            // Each call builds and disposes its own client, so headers and certificates never
            // carry over between calls.
            try
            {
                // DefaultRequestHeaders.Add throws for a name or value that HttpClient rejects,
                // and the request is then never sent.
                if (ExtraHeaders.Any())
                    foreach (var keyValuePair in ExtraHeaders)
                        httpClient.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);

                AddAcceptHeaders(httpClient, RestfulResponse.XMLResponseMultiPart);
                // .Result blocks the calling thread until the response arrives. A transport
                // failure surfaces as an AggregateException, not as an error response.
                Result = httpClient.PostAsync(Destination, RestfulRequest.ToHttpContent(content) as System.Net.Http.MultipartContent).Result;
                // Result also keeps the last response on the instance, so callers can inspect it
                // after methods that return only data.
                return Result;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        #endregion

        #region UPS-RS Query

        /// <summary>
        /// Sends a query request. The response message SHALL contain an HTTP Content-Type header indicating that the content is an application/dicom+json message.
        /// </summary>
        /// <param name="QueryDataSet">DataSet with the Attributes to query by</param>
        /// <returns>DicomDataset Collection containing the query matches. The return message SHALL contain a body with a response message payload.
        /// If no matches are found, the response message body SHALL be empty.
        /// </returns>
        public DicomDataSetCollection Query(DicomDataSet QueryDataSet)
        {
            string url = Destination;
            // QueryRetrieveLevel is never sent as a search parameter, but only when it sits at the
            // top level of the data set. ParentAttributes.Count == 1 means a top-level attribute;
            // one nested inside a sequence is still sent.
            List<Keyword> l_AttributesToQuery = new List<Keyword>(){Keyword.QueryRetrieveLevel};
           
            string query="";
            // Set Query paths and extract names with case consideration
            // Create Query string
            QueryDataSet.ForEachAttribute(w =>
            {
                if (!(w.ParentAttributes.Count==1 && l_AttributesToQuery.Contains(w.TargetAttribute.KeywordCode)))
                    AppendSearchParameter(ref query, DicomWebClient.Encode(w, UseNamesInQuery));
            });

            // The paging and option parameters follow the attribute matches. For example, Offset
            // 10, Limit 50 and IncludeAll true add offset=10, limit=50 and includefield=all, in
            // that order.
            if (Offset > 0)
                AppendSearchParameter(ref query, string.Format("offset={0}", Offset));

            if (Limit < Int32.MaxValue)
                AppendSearchParameter(ref query, string.Format("limit={0}", Limit));

            if (IncludeAll)
                AppendSearchParameter(ref query, "includefield=all"); 
               
            if (UseFuzzyMatching)
                AppendSearchParameter(ref query, "fuzzymatching=true"); 

            // Destination is used as it is, with no trailing slash trimmed, so it must already
            // point at the workitems search path.
            url += query;

            System.Net.Http.HttpClientHandler? httpClientHandler = null;

            System.Net.Http.HttpClient httpClient;
            // The scheme is checked on Destination before the localhost substitution below, so
            // rewriting the host never changes which handler is used.
            if (Destination.StartsWith("https"))
            {
                httpClientHandler = new System.Net.Http.HttpClientHandler()
                                        {
                                            SslProtocols=System.Security.Authentication.SslProtocols.Tls12,
                                            ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                                        };

                if (!string.IsNullOrEmpty(CertFile))
                {
                    httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    httpClientHandler.CheckCertificateRevocationList = false;
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                }
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            else
                httpClient = new System.Net.Http.HttpClient();

          
            try
            {
                //Resolve Localhost because on windows, localhost resolution somehow takes 2 seconds, regardless of IP or DNS lookup
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1)>0)
                    url=url.Replace("localhost","127.0.0.1");           
                
                if (ExtraHeaders.Any())
                    foreach (var keyValuePair in ExtraHeaders)
                        httpClient.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);

                AddAcceptHeaders(httpClient, RestfulResponse.XMLResponseMultiPart);
                Result = httpClient.GetAsync(url).Result;
                // "No matches" comes back as 204 No Content, given as an empty collection.
                if (Result.StatusCode == System.Net.HttpStatusCode.NoContent)
                    return new DicomDataSetCollection();
                RestfulResponse response = new RestfulResponse(Result.Content);
                return response.Results;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        #endregion

        #region UPS-RS ChangeState

        /// <summary>
        /// Sends a request to change the target resource state. The target resource shall be the URI specified in the Content-Location header from the Create Transaction Response.
        /// The state of the target resource can be changed through the stated URI combined with the transaction path resource. The response message
        /// body shall be empty.In the case where the state value of IN PROGRESS is used the request must include the transaction UID in the
        /// request message body then this value SHALL be the UID of the transaction as defined in the response message of the Create transaction.
        /// (http://dicom.nema.org/medical/dicom/current/output/html/part18.html#PS3.18.Appendix_I4) - 1
        /// 
        /// </summary>
        /// <param name="State">The Target work item state</param>
        /// <param name="TransactionUID">If State is IN PROGRESS, the transaction description is the json dicom tag (00081195) UID of the transaction</param>
        /// <param name="Encoding">The transfer encoding: Json or Xml</param>
        /// <returns></returns>
        public System.Net.Http.HttpResponseMessage ChangeState(UPSState State, string TransactionUID, DicomDataEncoding Encoding=DicomDataEncoding.Json )
        {
            // An empty UID is rejected as well as null. The UID is used both in the body and as
            // the last path segment before "/state".
            if(String.IsNullOrEmpty(TransactionUID))
                throw new Exception("TransactionUID cannot be null");
            
            //Cannot set state to scheduled
            if(State==UPSState.SCHEDULED)
                throw new Exception("State cannot be set to SCHEDULED");
            
            DicomDataSet? Json = null;

            // The body carries only the transaction UID and the target state, encoded with
            // Explicit VR Little Endian for any binary part.
            Json = new DicomDataSet()
            {
                {Keyword.TransactionUID, TransactionUID},
                {Keyword.ProcedureStepState, State}
            };
       
        
            WebContent? content;
            
            content = WebContent.CreateFromDataSets(new DicomDataSetCollection() { Json },
                                         _ => new ContentTypeList(ReturnContentTypeForEncoding(Encoding, WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian)),
                                         (binary, _) => new ContentTypeList(new ContentType(ContentTypes.MultipartOctetStream.SubType, binary ? WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian : "", null, true)),
                                         null, null);

            System.Net.Http.HttpClientHandler? httpClientHandler = null;

            System.Net.Http.HttpClient httpClient;
            if (Destination.StartsWith("https"))
            {
                httpClientHandler = new System.Net.Http.HttpClientHandler()
                {
                    SslProtocols=System.Security.Authentication.SslProtocols.Tls12,
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                
                if (!string.IsNullOrEmpty(CertFile))
                {
                    httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    httpClientHandler.CheckCertificateRevocationList = false;
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                }
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            else 
                httpClient = new System.Net.Http.HttpClient();
            
            try
            {
                if (ExtraHeaders.Any())
                    foreach (var keyValuePair in ExtraHeaders)
                        httpClient.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);

                AddAcceptHeaders(httpClient, RestfulResponse.XMLResponseMultiPart);
                Result= httpClient.PutAsync(Destination.TrimEnd('/') + "/" + TransactionUID + "/state", RestfulRequest.ToHttpContent(content) as System.Net.Http.MultipartContent).Result;
                return Result;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        #endregion

        #region UPS-RS Update

        /// <summary>
        /// The request message body SHALL contain one or more data set elements to update on the target work item.
        /// The request goes to {Destination}/{TransactionUID}, the server's workitems/{transactionUID} route.
        /// If the relevant work item  state was in SCHEDULED state when creating the target resource, the request message body MAY include
        /// non-zero length sequence element values that refer to existing Items (as well as additional new Items)
        /// </summary>
        /// <param name="WorkItem">The Workitem attribute set with attributes to update</param>
        /// <param name="TransactionUID">The transaction UID of the work item to be updated</param>
        /// <param name="Encoding">The transfer encoding: Json or Xml</param>
        /// <param name="TransferSyntax">Optional: Binary Bulkdata transfer syntax</param>
        public System.Net.Http.HttpResponseMessage Update(DicomDataSet WorkItem,string TransactionUID, DicomDataEncoding Encoding=DicomDataEncoding.Json, string TransferSyntax=WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian)
        {
            if(String.IsNullOrEmpty(TransactionUID))
                throw new Exception("TransactionUID cannot be null");
            
            // An empty data set is rejected before any connection is made, because an update has
            // to carry at least one attribute.
            if(!WorkItem.Any())
                throw new Exception("WorkItem must contain at least 1 element that is to be modified on target WorkItem");
            
            WebContent? content;
            
            
            content = WebContent.CreateFromDataSets(new DicomDataSetCollection() { WorkItem },
                                        _ => new ContentTypeList(ReturnContentTypeForEncoding(Encoding, TransferSyntax)),
                                        (binary, _) => new ContentTypeList(new ContentType(ContentTypes.MultipartOctetStream.SubType, binary ? TransferSyntax : "", null, true)),
                                        null, null);
          

            System.Net.Http.HttpClientHandler? httpClientHandler = null;

            System.Net.Http.HttpClient httpClient;
            if (Destination.StartsWith("https"))
            {
                httpClientHandler = new System.Net.Http.HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12,
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                
                if (!string.IsNullOrEmpty(CertFile))
                {
                    httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    httpClientHandler.CheckCertificateRevocationList = false;
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                }
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            else 
                httpClient = new System.Net.Http.HttpClient();

            
            try
            {
                if (ExtraHeaders.Any())
                    foreach (var keyValuePair in ExtraHeaders)
                        httpClient.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);

                AddAcceptHeaders(httpClient, RestfulResponse.XMLResponseMultiPart);
                string url = Destination.TrimEnd('/') + "/" + TransactionUID;
                Result=httpClient.PostAsync(url, RestfulRequest.ToHttpContent(content) as System.Net.Http.MultipartContent).Result;
                return Result;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        #endregion

        #region UPS-RS Retrieve

        /// <summary>
        /// Gets a DatSet describing the work item with the requested work item UID
        /// </summary>
        /// <param name="WorkItemUID">The UID of the work item to retrieve</param>
        /// <returns>The requested Dataset. The response message SHALL contain an HTTP Content-Type header
        /// with a value of application/dicom+json.</returns>
        public DicomDataSet Retrieve(string WorkItemUID)
        {
            // WorkItemUID is not checked, so an empty value requests the base collection URL with
            // a trailing slash.
            string url = Destination.TrimEnd('/') + "/" + WorkItemUID;
            System.Net.Http.HttpClientHandler? httpClientHandler = null;

            System.Net.Http.HttpClient httpClient;
            // This method tests the composed URL rather than Destination; the prefix is the same,
            // so the handler choice is too.
            if (url.StartsWith("https"))
            {
                httpClientHandler = new System.Net.Http.HttpClientHandler()
                                        {
                                            SslProtocols=System.Security.Authentication.SslProtocols.Tls12,
                                            ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                                        };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    httpClientHandler.CheckCertificateRevocationList = false;
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                }
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            else
                httpClient = new System.Net.Http.HttpClient();
            
            try
            {
                //Resolve Localhost because on windows, localhost resolution somehow takes 2 seconds, regardless of IP or DNS lookup
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1)>0)
                    url=url.Replace("localhost","127.0.0.1");           
                
                if (ExtraHeaders.Any())
                    foreach (var keyValuePair in ExtraHeaders)
                        httpClient.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);

                //The response SHOULD contain exactly one instance of the requested DICOM Attribute.
                AddAcceptHeaders(httpClient, RestfulResponse.XMLResponseMultiPart);
                Result = httpClient.GetAsync(url).Result;
                // An unknown work item comes back as 204 No Content, and FirstOrDefault returns
                // null when the body has no data sets, so callers must handle a null result.
                if (Result.StatusCode == System.Net.HttpStatusCode.NoContent)
                    return null;
                return new RestfulResponse(Result.Content).Results.FirstOrDefault();
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        #endregion

        #region UPS-RS RequestCancel

        /// <summary>
        /// Sends a REST Api request to cancel a work item
        /// </summary>
        /// <param name="WorkItemUID">The UID of the work item form the create response ContentLocation header</param>
        /// <param name="ReasonForCancellation">The reason the work item will be canceled</param>
        /// <param name="Encoding">The transfer encoding: Json or Xml</param>
        /// <param name="TransferSyntax">Optional: Binary Bulkdata transfer syntax</param>
        /// <returns></returns>
        public System.Net.Http.HttpResponseMessage RequestCancel(string WorkItemUID, DicomDataSet? ReasonForCancellation=null,  DicomDataEncoding Encoding=DicomDataEncoding.Json, string TransferSyntax=WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian)
        {
            // The cancel request needs a work item UID in its path, so an empty one is rejected
            // before anything is built.
            if(String.IsNullOrEmpty(WorkItemUID))
                throw new Exception("WorkItemUID cannot be null");

    
            WebContent? content;
         
            // ReasonForCancellation may be null, in which case the collection holds a single null
            // entry for WebContent.CreateFromDataSets to encode.
            content = WebContent.CreateFromDataSets(new DicomDataSetCollection() { ReasonForCancellation},
                                        _ => new ContentTypeList(ReturnContentTypeForEncoding(Encoding, TransferSyntax)),
                                        (binary, _) => new ContentTypeList(new ContentType(ContentTypes.MultipartOctetStream.SubType, binary ? TransferSyntax : "", null, true)),
                                        null, null);
          
            System.Net.Http.HttpClientHandler? httpClientHandler = null;

            System.Net.Http.HttpClient httpClient;
            if (Destination.StartsWith("https"))
            {
                httpClientHandler = new System.Net.Http.HttpClientHandler()
                                        {
                                            SslProtocols=System.Security.Authentication.SslProtocols.Tls12,
                                            ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                                        };
                
                if (!string.IsNullOrEmpty(CertFile))
                {
                    httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    httpClientHandler.CheckCertificateRevocationList = false;
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                }
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            else 
                httpClient = new System.Net.Http.HttpClient();
                   
            try
            {
                if (ExtraHeaders.Any())
                    foreach (var keyValuePair in ExtraHeaders)
                        httpClient.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);

                AddAcceptHeaders(httpClient, RestfulResponse.XMLResponseMultiPart);
                string url = Destination.TrimEnd('/') + "/" + WorkItemUID + "/cancelrequest";
                Result=httpClient.PostAsync(url, RestfulRequest.ToHttpContent(content) as System.Net.Http.MultipartContent).Result;
                return Result;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        #endregion

        #region UPS-RS Subscribe

        /// <summary>
        /// Indicate that a series of states changes to workitems will need to be monitored by a workitem receiver.
        /// Additionally, Workitem Consumers can query a workitem peer for a list of the Subscribers.
        /// </summary>
        /// <param name="AETitle">An AE title must be specified using a local query paramater. A Workitem peer MUST accept the specified AE Title.</param>
        /// <param name="WorkItemUID">A work item UID must be specified in the request URI (mandatory for Workitem Target Resource)</param>
        /// <param name="FilterDataSet">When the target resource is the filtered worklist, a filter value of supported matching keys must be specified</param>
        /// <param name="Resource">The type of target resource: Workitem, Worklist or FilteredWorklist</param>
        /// <param name="DeletionLock">Deletion Lock: Setting FALSE(DEFAULT) means subsequent requests to change the state of workitems(i.e. send cancel and change state requests)
        /// will succeed and, if the state is changed to CANCELED or COMPLETED, the event report (i.e, cancel or completed) will be sent directly to the subscriber by DICOM PUSH.
        /// Setting this to TRUE means subsequent requests to change the state of workitems (i.e. send cancel and change state requests) will fail.
        /// Relevant only when the target resource is the workitem
        /// </param>
        /// <returns></returns>
        public System.Net.Http.HttpResponseMessage Subscribe(SubscribeTargetResource Resource, bool DeletionLock, string AETitle, string WorkItemUID, DicomDataSet FilterDataSet)
        {

            // As in Query, a top-level QueryRetrieveLevel in the filter is never turned into a
            // filter parameter.
            List<Keyword> l_AttributesToQuery = new List<Keyword>(){Keyword.QueryRetrieveLevel};
            
            string query="";
            
            if (string.IsNullOrEmpty(AETitle))
                throw new Exception("AETitle cannot be null for Subscribe transaction");

            // A null filter is replaced by an empty data set, so the loop below runs over nothing
            // and query stays empty.
            if (FilterDataSet == null)
                FilterDataSet = new DicomDataSet();

            // Set Query paths and extract names with case consideration
            // Create Query string
            FilterDataSet.ForEachAttribute(w =>
            {
                if (!(w.ParentAttributes.Count==1 && l_AttributesToQuery.Contains(w.TargetAttribute.KeywordCode)))
                    AppendSearchParameter(ref query, DicomWebClient.Encode(w, UseNamesInQuery));
            });

            // The filter is "&filter=" plus the encoded matches, without the "?" that
            // AppendSearchParameter puts first. It starts with "&" because it is appended after
            // the "?deletionlock=" parameter.
            if (!string.IsNullOrEmpty(query))
                query = "&filter=" + query.TrimStart('?');

            // A filter counts as present only when the built string contains "="; FilteredWorklist
            // depends on this to require one.
            bool hasFilter = query.Contains('=');

            string destination = Destination.TrimEnd('/') + "/";
           
            // Worklist and FilteredWorklist use fixed UID path segments in place of a work item
            // UID; only Workitem uses WorkItemUID.
            switch (Resource)
            {
                case SubscribeTargetResource.Worklist:
                    destination = destination + "1.2.840.10008.5.1.4.34.5"+ "/subscribers/" + AETitle;
                    break;
                // This check runs only for FilteredWorklist. A filter given with Worklist or
                // Workitem is still appended to the URL below.
                case SubscribeTargetResource.FilteredWorklist:
                    // In the List Link of the Target Instance
                    if(!hasFilter)
                        throw new Exception("FilterDataSet must contain filter values for target resource: FilteredWorklist");

                    destination = destination + "1.2.840.10008.5.1.4.34.5.1"+ "/subscribers/" + AETitle;
                    break;
                case SubscribeTargetResource.Workitem:
                    //The AE title to register in this Subscriber URI shall either be the AE title of an AE exposing a Workitem Consumer,for a pull receiver
                    //or the callback AE title specified by the third party workitem receiver service which exposes Workitem Consumer and Workitem Peer SOP Classes.
                    if(string.IsNullOrEmpty(WorkItemUID))
                        throw new Exception("WorkitemUID cannot be null for target resource: Workitem");
                   
                    destination = destination + WorkItemUID + "/subscribers/" + AETitle;
                    break;
                default:
                    throw new Exception(string.Format("Invalid Target Resource: {0}",Resource));
            }
            // The bool is formatted with .NET casing, so the URL carries "True" or "False". For
            // example, Worklist with AE "AE1" and DeletionLock false gives
            // ".../1.2.840.10008.5.1.4.34.5/subscribers/AE1?deletionlock=False".
            destination+= string.Format("?deletionlock={0}", DeletionLock);

            if (hasFilter)
                destination += query;


            System.Net.Http.HttpClientHandler? httpClientHandler = null;

            System.Net.Http.HttpClient httpClient;
            if (Destination.StartsWith("https"))
            {
                httpClientHandler = new System.Net.Http.HttpClientHandler()
                                        {
                                            SslProtocols=System.Security.Authentication.SslProtocols.Tls12,
                                            ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                                        };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    httpClientHandler.CheckCertificateRevocationList = false;
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                }
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            else
                httpClient = new System.Net.Http.HttpClient();
          
            try
            {
                //Resolve Localhost because on windows, localhost resolution somehow takes 2 seconds, regardless of IP or DNS lookup
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1)>0)
                    destination=destination.Replace("localhost","127.0.0.1");           
                
                if (ExtraHeaders.Any())
                    foreach (var keyValuePair in ExtraHeaders)
                        httpClient.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);

                //The response SHOULD contain exactly one instance of the requested DICOM Attribute.
                AddAcceptHeaders(new List<string> {WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian}, httpClient);
                // Both Accept header sets are added, so the request advertises the Explicit VR
                // Little Endian entry and the multipart XML type together.
                AddAcceptHeaders(httpClient, RestfulResponse.XMLResponseMultiPart);
                // The subscription is expressed entirely by the URL, so the POST has no body.
                Result = httpClient.PostAsync(destination, null).Result;
                return Result;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        #endregion

        #region UPS-RS Unsubscribe

        /// <summary>
        /// Registers a subscribers endpoint at a target work items resource Uniform Resource Identifier (URI)
        /// </summary>
        /// <param name="Resource">The type of Target resource: Workitem, Worklist, GlobalSubscription, FilteredWorklist</param>
        /// <param name="AETitle">An AE title must be specified using a local query paramater. A Workitem peer MUST accept the specified AE Title.</param>
        /// <param name="WorkItemUID">A work item UID must be specified in the request URI (mandatory for Workitem Target Resource)</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public  System.Net.Http.HttpResponseMessage Unsubscribe(SubscribeTargetResource Resource, string AETitle, string WorkItemUID)
        {
            // The AE title is a path segment for every target type, so it is checked before the
            // switch.
            if (string.IsNullOrEmpty(AETitle))
                throw new Exception("AETitle cannot be null for Subscribe transaction");

            string destination = Destination.TrimEnd('/') + "/";

            //Authority-Component / workitems / {workitem-uid})/ subscribers / {ae-title}
            switch (Resource)
            {
                case SubscribeTargetResource.Worklist:
                    destination = destination + "1.2.840.10008.5.1.4.34.5"+ "/subscribers/" + AETitle;
                    break;
                // Unlike Subscribe, no filter is needed to unsubscribe from a filtered worklist;
                // the path alone identifies the subscription.
                case SubscribeTargetResource.FilteredWorklist:
                    // In the List Link of the Target Instance
                    destination = destination + "1.2.840.10008.5.1.4.34.5.1"+ "/subscribers/" + AETitle;
                    break;
                // WorkItemUID is only checked and used for this target type; other types ignore
                // it.
                case SubscribeTargetResource.Workitem:
                    //The AE title to register in this Subscriber URI shall either be the AE title of an AE exposing a Workitem Consumer,for a pull receiver
                    //or the callback AE title specified by the third party workitem receiver service which exposes Workitem Consumer and Workitem Peer SOP Classes.
                    if(string.IsNullOrEmpty(WorkItemUID))
                        throw new Exception("WorkitemUID cannot be null for target resource: Workitem");
                    destination = destination + WorkItemUID + "/subscribers/" + AETitle;
                    break;
                default:
                    throw new Exception(string.Format("Invalid Target Resource: {0}",Resource));
            }
          
            System.Net.Http.HttpClientHandler? httpClientHandler = null;

            System.Net.Http.HttpClient httpClient;
            if (Destination.StartsWith("https"))
            {
                httpClientHandler = new System.Net.Http.HttpClientHandler()
                                        {
                                            SslProtocols=System.Security.Authentication.SslProtocols.Tls12,
                                            ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                                        };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    httpClientHandler.CheckCertificateRevocationList = false;
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                }
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            else
                httpClient = new System.Net.Http.HttpClient();
          
            try
            {
                //Resolve Localhost because on windows, localhost resolution somehow takes 2 seconds, regardless of IP or DNS lookup
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1)>0)
                    destination=destination.Replace("localhost","127.0.0.1");           
                
                if (ExtraHeaders.Any())
                    foreach (var keyValuePair in ExtraHeaders)
                        httpClient.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);

                //The response SHOULD contain exactly one instance of the requested DICOM Attribute.
                AddAcceptHeaders(new List<string> {WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian}, httpClient);
                AddAcceptHeaders(httpClient, RestfulResponse.XMLResponseMultiPart);
               
                // DELETE without a body; the server identifies the subscription from the path
                // alone.
                Result = httpClient.DeleteAsync(destination).Result;
                return Result;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        #endregion
        
        #region UPS-RS SuspendGlobalSubscription

        /// <summary>
        /// Attempts to suspend all Subscription Operations types for a global Subscriber (Triggered by the subscriber to prevent further event reporting)
        /// </summary>
        /// <param name="Resource">Target resource must be a Global Subscriber</param>
        /// <returns></returns>
        public  System.Net.Http.HttpResponseMessage SuspendGlobalSubscription(SubscribeTargetResource Resource, string AETitle)
        {
            if (string.IsNullOrEmpty(AETitle))
                throw new Exception("AETitle cannot be null for Subscribe transaction");

            // Workitem is rejected here with its own message. Any other value not handled by the
            // switch falls through to the default case.
            if (Resource == SubscribeTargetResource.Workitem)
                throw new Exception("Invalid Target Resource: Workitem. Only Worklist and FilteredWorklist are allowed");

            string destination = Destination.TrimEnd('/') + "/";

            //Authority-Component / workitems / {workitem-uid})/ subscribers / {ae-title}/suspend
            switch (Resource)
            {
                case SubscribeTargetResource.Worklist:
                    destination = destination + "1.2.840.10008.5.1.4.34.5"+ "/subscribers/" + AETitle + "/suspend";
                    break;
                case SubscribeTargetResource.FilteredWorklist:
                    // In the List Link of the Target Instance
                    destination = destination + "1.2.840.10008.5.1.4.34.5.1"+ "/subscribers/" + AETitle + "/suspend";
                    break;
                default:
                    throw new Exception(string.Format("Invalid Target Resource: {0}",Resource));
            }
            
            System.Net.Http.HttpClientHandler? httpClientHandler = null;

            System.Net.Http.HttpClient httpClient;
            if (Destination.StartsWith("https"))
            {
                httpClientHandler = new System.Net.Http.HttpClientHandler()
                                        {
                                            SslProtocols=System.Security.Authentication.SslProtocols.Tls12,
                                            ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                                        };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    httpClientHandler.CheckCertificateRevocationList = false;
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                }
                httpClient = new System.Net.Http.HttpClient(httpClientHandler);
            }
            else
                httpClient = new System.Net.Http.HttpClient();
           
            try
            {
                //Resolve Localhost because on windows, localhost resolution somehow takes 2 seconds, regardless of IP or DNS lookup
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1)>0)
                    destination=destination.Replace("localhost","127.0.0.1");           
                
                if (ExtraHeaders.Any())
                    foreach (var keyValuePair in ExtraHeaders)
                        httpClient.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);

                AddAcceptHeaders(new List<string> {WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian}, httpClient);
                AddAcceptHeaders(httpClient, RestfulResponse.XMLResponseMultiPart);

                // Like Subscribe, the suspend request is a body-less POST whose meaning is carried
                // entirely by the path.
                Result = httpClient.PostAsync(destination, null).Result;
                return Result;
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        #endregion
    }
}
