// The web-service client of the Salesforce SOAP partner API, version 16.0, with only the calls,
// headers and types that SForce.cs uses.
namespace SForceWrapper.SForceAPI {
    using System;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml;
    using System.Xml.Serialization;

    [WebServiceBinding(Name="SoapBinding", Namespace=SforceService.Ns)]
    [SoapDocumentService(Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
    public partial class SforceService : SoapHttpClientProtocol {

        /// <summary>
        /// Namespace of the partner API's operations, headers and result types; sObject alone uses
        /// the separate sobject namespace.
        /// </summary>
        internal const string Ns = "urn:partner.soap.sforce.com";

        /// <summary>
        /// Every call except login carries this header, which is where the sessionId from a
        /// LoginResult belongs.
        /// </summary>
        public SessionHeader SessionHeaderValue;

        /// <summary>
        /// Only query and queryMore carry this header, so a batch size set here has no effect on
        /// the other calls.
        /// </summary>
        public QueryOptions QueryOptionsValue;

        // Read before the base constructor runs: under Mono, the web-services client swaps in
        // System.Web's configuration system, which no longer gives this setting.
        private string m_sDefaultUrl = global::SForceWrapper.Properties.Settings.Default.SForceWrapper_SForceAPI_SforceService;

        public SforceService() {
            // Field initializers run before any constructor body, so m_sDefaultUrl already holds
            // the setting here; every call goes to this endpoint until Url is changed.
            this.Url = m_sDefaultUrl;
        }

        /// <summary>
        /// With the wrapped parameter style, the request body is a "login" element in Ns whose
        /// children are named after the parameters; the empty argument sends an empty SOAPAction.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace=Ns, ResponseNamespace=Ns)]
        [return: XmlElement("result")]
        public LoginResult login(string username, string password) {
            // Invoke gives back the response's deserialized parts; element 0 is the "result"
            // element, cast to the declared return type.
            return (LoginResult)this.Invoke("login", new object[] {username, password})[0];
        }

        /// <summary>
        /// When the result's done is false, its queryLocator is what queryMore takes to fetch the
        /// next batch.
        /// </summary>
        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("QueryOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace=Ns, ResponseNamespace=Ns)]
        [return: XmlElement("result")]
        public QueryResult query(string queryString) {
            return (QueryResult)this.Invoke("query", new object[] {queryString})[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapHeader("QueryOptionsValue")]
        [SoapDocumentMethod("", RequestNamespace=Ns, ResponseNamespace=Ns)]
        [return: XmlElement("result")]
        public QueryResult queryMore(string queryLocator) {
            // The next batch of an earlier query, with the same done and queryLocator rules as
            // query.
            return (QueryResult)this.Invoke("queryMore", new object[] {queryLocator})[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapDocumentMethod("", RequestNamespace=Ns, ResponseNamespace=Ns)]
        [return: XmlElement("result")]
        public SaveResult[] create([XmlElement("sObjects")] sObject[] sObjects) {
            // The XmlElement attribute writes the array as repeated sObjects elements with no
            // wrapping element; one SaveResult comes back for each record.
            return (SaveResult[])this.Invoke("create", new object[] {sObjects})[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapDocumentMethod("", RequestNamespace=Ns, ResponseNamespace=Ns)]
        [return: XmlElement("result")]
        public SaveResult[] update([XmlElement("sObjects")] sObject[] sObjects) {
            // Records are matched by their Id; each one gets its own SaveResult, so one record can
            // fail while others succeed.
            return (SaveResult[])this.Invoke("update", new object[] {sObjects})[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapDocumentMethod("", RequestNamespace=Ns, ResponseNamespace=Ns)]
        [return: XmlElement("result")]
        public DeleteResult[] delete([XmlElement("ids")] string[] ids) {
            // Each id goes out as its own "ids" element; each gets its own DeleteResult.
            return (DeleteResult[])this.Invoke("delete", new object[] {ids})[0];
        }

        [SoapHeader("SessionHeaderValue")]
        [SoapDocumentMethod("", RequestNamespace=Ns, ResponseNamespace=Ns)]
        [return: XmlElement("result")]
        public GetServerTimestampResult getServerTimestamp() {
            // Takes no arguments; only the session header goes with it.
            return (GetServerTimestampResult)this.Invoke("getServerTimestamp", new object[0])[0];
        }
    }

    [XmlType(Namespace=SforceService.Ns)]
    [XmlRoot(Namespace=SforceService.Ns, IsNullable=false)]
    public partial class SessionHeader : SoapHeader {
        /// <summary>
        /// The session id of a login, from LoginResult.sessionId.
        /// </summary>
        public string sessionId;
    }

    [XmlType(Namespace=SforceService.Ns)]
    [XmlRoot(Namespace=SforceService.Ns, IsNullable=false)]
    public partial class QueryOptions : SoapHeader {
        /// <summary>
        /// Rows per batch that the server is asked for; it may give fewer.
        /// </summary>
        public int batchSize;

        /// <summary>
        /// XmlSerializer writes batchSize only while this is true, so a batchSize left unset is
        /// never sent.
        /// </summary>
        [XmlIgnore]
        public bool batchSizeSpecified;
    }

    [XmlType(Namespace=SforceService.Ns)]
    public partial class LoginResult {
        public string serverUrl;
        public string sessionId;
    }

    [XmlType(Namespace=SforceService.Ns)]
    public partial class QueryResult {
        /// <summary>
        /// True when this batch is the last one; queryLocator is needed only while it is false.
        /// </summary>
        public bool done;
        public string queryLocator;
        [XmlElement("records")]
        public sObject[] records;
        /// <summary>
        /// The total number of rows the query matched over all batches, not only those in records.
        /// </summary>
        public int size;
    }

    [XmlType(Namespace="urn:sobject.partner.soap.sforce.com")]
    public partial class sObject {
        /// <summary>
        /// The object's type name; with Id, these are the only fields typed here.
        /// </summary>
        public string type;
        public string Id;
        /// <summary>
        /// Every other field element of the record lands here as raw XML, since which fields exist
        /// depends on the type and on the query.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any;
    }

    [XmlType(Namespace=SforceService.Ns)]
    public partial class SaveResult {
        /// <summary>
        /// Empty when success is true; each Error gives its message.
        /// </summary>
        [XmlElement("errors")]
        public Error[] errors;
        public string id;
        public bool success;
    }

    [XmlType(Namespace=SforceService.Ns)]
    public partial class DeleteResult {
        [XmlElement("errors")]
        public Error[] errors;
        public string id;
        public bool success;
    }

    [XmlType(Namespace=SforceService.Ns)]
    public partial class Error {
        public string message;
    }

    [XmlType(Namespace=SforceService.Ns)]
    public partial class GetServerTimestampResult {
        /// <summary>
        /// The server's clock, so sync points can use server time instead of the local clock.
        /// </summary>
        public DateTime timestamp;
    }
}
