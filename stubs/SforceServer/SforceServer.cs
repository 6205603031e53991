// Stand-in for the Salesforce SOAP server, not the server itself: it answers, on 127.0.0.1, the
// calls that SForceWrapper.SForceAPI makes and keeps the records in memory.
// SforceServer.exe PORT USER PASSWORD
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

public class SforceServer
{
    private string m_sUser;
    private string m_sPassword;
    private string m_sSessionId = Guid.NewGuid().ToString("N");
    private int m_iNextId;

    // Record id to its type, and record id to its fields (Id and LastModifiedDate among them).
    private Dictionary<string, string> m_hTypes = new Dictionary<string, string>();
    private Dictionary<string, Dictionary<string, string>> m_hRecords = new Dictionary<string, Dictionary<string, string>>();
    // Query locator to the rows that queryMore has still to give.
    private Dictionary<string, List<string>> m_hLocators = new Dictionary<string, List<string>>();

    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1], args[2]);
        Console.WriteLine("SforceServer listening on 127.0.0.1:" + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(int iPort, string sUser, string sPassword)
    {
        SforceServer server = new SforceServer();
        server.m_sUser = sUser;
        server.m_sPassword = sPassword;

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
        listener.Start();

        Thread thread = new Thread(() => { while (true) server.Answer(listener.GetContext()); });
        thread.IsBackground = true;
        thread.Start();
    }

    private void Answer(HttpListenerContext context)
    {
        XmlDocument xmlRequest = new XmlDocument();
        xmlRequest.Load(context.Request.InputStream);
        XmlElement xmlCall = (XmlElement)xmlRequest.SelectSingleNode("//*[local-name()='Body']/*");
        string sBody;

        try
        {
            if (xmlCall.LocalName != "login" && Values(xmlRequest, "sessionId")[0] != m_sSessionId)
            {
                throw new Exception("INVALID_SESSION_ID: no valid session");
            }
            sBody = "<" + xmlCall.LocalName + "Response xmlns=\"urn:partner.soap.sforce.com\" " +
                    "xmlns:sf=\"urn:sobject.partner.soap.sforce.com\">" + Call(xmlCall, context.Request.Url) +
                    "</" + xmlCall.LocalName + "Response>";
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 500;
            sBody = "<soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>" +
                    SecurityElement.Escape(ex.Message) + "</faultstring><detail/></soapenv:Fault>";
        }

        byte[] baResponse = Encoding.UTF8.GetBytes("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                                                   "<soapenv:Body>" + sBody + "</soapenv:Body></soapenv:Envelope>");
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.OutputStream.Write(baResponse, 0, baResponse.Length);
        context.Response.Close();
    }

    private string Call(XmlElement xmlCall, Uri uUrl)
    {
        string sResult = "";
        string sNow = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        switch (xmlCall.LocalName)
        {
            case "login":
                if (Values(xmlCall, "username")[0] != m_sUser || Values(xmlCall, "password")[0] != m_sPassword)
                {
                    throw new Exception("INVALID_LOGIN: Invalid username or password");
                }
                // serverUrl is only the URL the login came in on, so later calls come back to this
                // server; Salesforce instead answers with the URL of the organization's own
                // instance.
                return "<result><serverUrl>" + uUrl + "</serverUrl><sessionId>" + m_sSessionId + "</sessionId></result>";

            case "query":
                // Only "select FIELDS from TYPE" with nothing after the type is taken, unlike
                // SOQL, which also allows WHERE, ORDER BY and LIMIT clauses.
                Match mQuery = Regex.Match(Values(xmlCall, "queryString")[0], @"^select (.+) from (\w+)$", RegexOptions.IgnoreCase);
                if (!mQuery.Success)
                {
                    throw new Exception("MALFORMED_QUERY: " + Values(xmlCall, "queryString")[0]);
                }
                List<string> lRows = new List<string>();
                foreach (KeyValuePair<string, string> kvType in m_hTypes)
                {
                    if (kvType.Value != mQuery.Groups[2].Value)
                    {
                        continue;
                    }
                    string sRow = "<records><sf:type>" + kvType.Value + "</sf:type><sf:Id>" + kvType.Key + "</sf:Id>";
                    foreach (string sField in mQuery.Groups[1].Value.Split(','))
                    {
                        string sValue;
                        m_hRecords[kvType.Key].TryGetValue(sField.Trim(), out sValue);
                        sRow += "<sf:" + sField.Trim() + ">" + SecurityElement.Escape(sValue ?? "") + "</sf:" + sField.Trim() + ">";
                    }
                    lRows.Add(sRow + "</records>");
                }
                return Batch(xmlCall, lRows);

            case "queryMore":
                return Batch(xmlCall, m_hLocators[Values(xmlCall, "queryLocator")[0]]);

            case "create":
            case "update":
                foreach (XmlElement xmlObject in xmlCall.SelectNodes("*[local-name()='sObjects']"))
                {
                    // New ids are "ID" plus a 16-digit counter, so the third create gives
                    // ID0000000000000003; Salesforce ids instead start with a three-character
                    // prefix for the object type.
                    string sId = xmlCall.LocalName == "create" ? "ID" + (++m_iNextId).ToString("D16") : Values(xmlObject, "Id")[0];
                    if (xmlCall.LocalName == "create")
                    {
                        m_hTypes[sId] = Values(xmlObject, "type")[0];
                        m_hRecords[sId] = new Dictionary<string, string>();
                        m_hRecords[sId]["Id"] = sId;
                    }
                    if (!m_hRecords.ContainsKey(sId))
                    {
                        sResult += Failure(sId);
                        continue;
                    }
                    foreach (XmlElement xmlField in xmlObject.SelectNodes("*"))
                    {
                        if (xmlField.LocalName != "type" && xmlField.LocalName != "Id")
                        {
                            m_hRecords[sId][xmlField.LocalName] = xmlField.InnerText;
                        }
                    }
                    m_hRecords[sId]["LastModifiedDate"] = sNow;
                    sResult += "<result><id>" + sId + "</id><success>true</success></result>";
                }
                return sResult;

            case "delete":
                foreach (string sId in Values(xmlCall, "ids"))
                {
                    sResult += m_hTypes.Remove(sId) && m_hRecords.Remove(sId) ?
                        "<result><id>" + sId + "</id><success>true</success></result>" : Failure(sId);
                }
                return sResult;

            case "getServerTimestamp":
                return "<result><timestamp>" + sNow + "</timestamp></result>";
        }
        throw new Exception("UNKNOWN_CALL: " + xmlCall.LocalName);
    }

    // Gives the first batch of lRows, of the batch size that the QueryOptions header asks for
    // (500 without one), and keeps the rest under a new query locator. Like Salesforce with large
    // records, it may give fewer rows than asked: here at most 200.
    private string Batch(XmlElement xmlCall, List<string> lRows)
    {
        List<string> saBatchSize = Values(xmlCall.OwnerDocument, "batchSize");
        int iBatchSize = Math.Min(Math.Min(lRows.Count, 200), saBatchSize.Count > 0 ? int.Parse(saBatchSize[0]) : 500);
        string sLocator = "";

        if (iBatchSize < lRows.Count)
        {
            sLocator = Guid.NewGuid().ToString("N");
            m_hLocators[sLocator] = lRows.GetRange(iBatchSize, lRows.Count - iBatchSize);
        }
        return "<result><done>" + (sLocator == "" ? "true" : "false") + "</done><queryLocator>" + sLocator +
               "</queryLocator>" + string.Concat(lRows.GetRange(0, iBatchSize)) + "<size>" + lRows.Count + "</size></result>";
    }

    private string Failure(string sId)
    {
        // Every failure puts ENTITY_IS_DELETED into the message text, whatever the cause, where
        // Salesforce gives the code in a separate statusCode element chosen by cause.
        return "<result><errors><message>ENTITY_IS_DELETED: no record with id " + sId +
               "</message></errors><id>" + sId + "</id><success>false</success></result>";
    }

    // The texts of the elements named sName below xmlNode, whatever their namespace.
    private List<string> Values(XmlNode xmlNode, string sName)
    {
        List<string> saValues = new List<string>();
        foreach (XmlNode xmlValue in xmlNode.SelectNodes(".//*[local-name()='" + sName + "']"))
        {
            saValues.Add(xmlValue.InnerText);
        }
        return saValues;
    }
}
