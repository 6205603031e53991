// The short example that does the native front end's part: it reads its arguments and files, pins
// the buffers, calls the two back ends as the front end does and prints what they give back.
//   Host.exe calendar USER PASSWORD SYNCURL TITLES FEEDS SINCE [EVENTS_FILE [DELETE_IDS]]
//   Host.exe salesforce USER PASSWORD TYPE [POST_FILE]
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal static unsafe class Host
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The back ends' dialogs wait for OK; with no one at the screen they close after 5 seconds.
        Timer timer = new Timer();
        timer.Interval = 5000;
        timer.Tick += (o, e) => { if (Application.OpenForms.Count > 0) Application.OpenForms[0].Close(); };
        timer.Start();

        return args[0] == "calendar" ? Calendar(args) : Salesforce(args);
    }

    private static int Calendar(string[] args)
    {
        fixed (char* user = args[1], password = args[2], syncUrl = args[3], empty = "", titles = args[4], feeds = args[5], since = args[6])
            if (!Module1.Connect(user, password, syncUrl, empty, 0, empty, empty, titles, feeds, since, null, null))
                return GoogleError();

        // A small buffer, so that the events come over several calls.
        char* data = stackalloc char[2048];
        bool bMore;
        do
        {
            bMore = Module1.GetEventsData(data, 2048);
            Console.Write(new string(data));
        } while (bMore);

        char* buf = stackalloc char[65536];
        if (args.Length > 7 && args[7] != "")
        {
            foreach (string sEvent in File.ReadAllLines(args[7]))
                fixed (char* e = sEvent)
                    if (!Module1.UpdateEvent(e))
                        return GoogleError();
            if (!Module1.PublishUpdated(buf))
                return GoogleError();
            Console.Write(new string(buf));
        }
        if (args.Length > 8)
            fixed (char* ids = args[8])
                if (!Module1.PublishDeletes(ids))
                    return GoogleError();

        if (!Module1.GetSyncTime(buf, 64))
            return GoogleError();
        Console.WriteLine("sync time: " + new string(buf));
        return 0;
    }

    private static int GoogleError()
    {
        int iError;
        Module1.GetLastGoogleError(&iError);
        Console.WriteLine("Google error: " + iError);
        return 1;
    }

    private static int Salesforce(string[] args)
    {
        SForce.SForce sforce = new SForce.SForce();
        sforce.SetLogPaths("sforce.log", "sforce-errors.log");
        if (!sforce.Connect(args[1], args[2]))
            return SalesforceError();

        string sIds, sRecords, sTime;
        if (args.Length > 4)
        {
            // UpdateData takes the count of each kind of line.
            string sPost = File.ReadAllText(args[4]);
            string[] saLines = sPost.Split('\n');
            if (!sforce.UpdateData(sPost, saLines.Count(l => l.StartsWith("Add")), saLines.Count(l => l.StartsWith("Update")),
                                   saLines.Count(l => l.StartsWith("Delete")), out sIds))
                return SalesforceError();
            Console.Write(sIds);
        }

        if (!sforce.OpenConduit(args[3][0]))
            return SalesforceError();
        bool bMore;
        do
        {
            bMore = sforce.GetRecordsAsString(out sRecords);
            Console.Write(sRecords);
        } while (bMore);

        if (!sforce.GetServerTime(out sTime))
            return SalesforceError();
        Console.WriteLine("server time: " + sTime);
        return 0;
    }

    private static int SalesforceError()
    {
        Console.WriteLine("Salesforce failed: see sforce-errors.log");
        return 1;
    }
}
