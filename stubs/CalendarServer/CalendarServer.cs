// Stand-in for the Google Calendar server, not the server itself: on 127.0.0.1 it keeps, in memory,
// one Atom event feed per calendar named on its command line, at /calendar/feeds/NAME/private/full.
// CalendarServer.exe PORT USER PASSWORD CALENDAR...
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

public class CalendarServer
{
    private const string Atom = "http://www.w3.org/2005/Atom";

    private string m_sAuthorization;
    private int m_iNextId;
    // Calendar name to its entries, by id.
    private Dictionary<string, Dictionary<string, XmlElement>> m_hFeeds = new Dictionary<string, Dictionary<string, XmlElement>>();

    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1], args[2], args);
        Console.WriteLine("CalendarServer listening on 127.0.0.1:" + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    // saCalendars from index 3 on name the calendars, as on the command line.
    public static void Start(int iPort, string sUser, string sPassword, string[] saCalendars)
    {
        CalendarServer server = new CalendarServer();
        server.m_sAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sUser + ":" + sPassword));
        for (int i = 3; i < saCalendars.Length; i++)
        {
            server.m_hFeeds[saCalendars[i]] = new Dictionary<string, XmlElement>();
        }

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + iPort + "/calendar/feeds/");
        listener.Start();

        Thread thread = new Thread(() => { while (true) server.Answer(listener.GetContext()); });
        thread.IsBackground = true;
        thread.Start();
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        // /calendar/feeds/NAME/private/full[/ENTRY]
        string[] saPath = request.Url.AbsolutePath.Split('/');
        string sFeedUrl = request.Url.GetLeftPart(UriPartial.Authority) + string.Join("/", saPath, 0, Math.Min(saPath.Length, 6));
        string sId = request.Url.GetLeftPart(UriPartial.Path);
        Dictionary<string, XmlElement> hEntries;
        XmlDocument xmlDoc = new XmlDocument();
        string sNow = XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc);

        if (request.Headers["Authorization"] != m_sAuthorization)
        {
            context.Response.StatusCode = 401;
        }
        else if (saPath.Length < 6 || !m_hFeeds.TryGetValue(saPath[3], out hEntries) ||
                 (saPath.Length > 6 && !hEntries.ContainsKey(sId)))
        {
            context.Response.StatusCode = 404;
        }
        else if (request.HttpMethod == "GET")
        {
            // The feed's updated is the server's time; updated-min leaves out entries updated before it.
            string sUpdatedMin = request.QueryString["updated-min"];
            xmlDoc.LoadXml("<feed xmlns=\"" + Atom + "\"><title>" + saPath[3] + "</title><updated>" + sNow + "</updated></feed>");
            // Every matching entry goes into this one feed, and query parameters other than
            // updated-min, such as max-results, are ignored, whereas the Google Calendar data API
            // pages its feeds and links to the next page.
            foreach (XmlElement xmlEntry in hEntries.Values)
            {
                if (sUpdatedMin == null || XmlConvert.ToDateTime(xmlEntry["updated", Atom].InnerText, XmlDateTimeSerializationMode.Utc) >=
                    XmlConvert.ToDateTime(sUpdatedMin, XmlDateTimeSerializationMode.Utc))
                {
                    xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlEntry, true));
                }
            }
        }
        else if (request.HttpMethod == "DELETE")
        {
            hEntries.Remove(sId);
        }
        else
        {
            // POST adds an entry under an id of the server's, which is also its URL; PUT replaces one.
            xmlDoc.Load(request.InputStream);
            if (request.HttpMethod == "POST")
            {
                sId = sFeedUrl + "/" + (++m_iNextId);
                context.Response.StatusCode = 201;
            }
            foreach (string sName in new string[] { "id", "updated" })
            {
                XmlElement xmlOld = xmlDoc.DocumentElement[sName, Atom];
                if (xmlOld != null)
                {
                    xmlDoc.DocumentElement.RemoveChild(xmlOld);
                }
                xmlDoc.DocumentElement.PrependChild(xmlDoc.CreateElement(sName, Atom)).InnerText = sName == "id" ? sId : sNow;
            }
            hEntries[sId] = xmlDoc.DocumentElement;
        }

        if (xmlDoc.DocumentElement != null)
        {
            context.Response.ContentType = "application/atom+xml; charset=utf-8";
            xmlDoc.Save(context.Response.OutputStream);
        }
        context.Response.Close();
    }
}
