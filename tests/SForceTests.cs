/*
 * Exercises the SForce client end to end against a server that the static constructor starts once
 * for the whole class. Each test obtains a logged-in client through Connected, posts tab-separated
 * command lines through UpdateData, and reads records back through ReadAll, which drains a conduit
 * batch by batch. The tests also cover logging to the paths given to SetLogPaths, the
 * refused-login dialog, and the server clock.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Through SForce, as the front end calls it, against the stand-in that Tests.dll.config points at.
public class SForceTests
{
    static SForceTests()
    {
        // The user name and password here must match the ones Connected passes, or every test that
        // connects fails its first assertion.
        SforceServer.Start(18701, "user", "secret");
    }

    private static SForce.SForce Connected()
    {
        SForce.SForce sforce = new SForce.SForce();
        sforce.SetLogPaths("", "");
        Assert.True(sforce.Connect("user", "secret"));
        return sforce;
    }

    /// <summary>
    /// Keeps calling GetRecordsAsString until it returns false, so iBatches counts the final batch
    /// as well. The joined text is then split into rows on CRLF and into columns on tabs.
    /// </summary>
    private static string[][] ReadAll(SForce.SForce sforce, char cType, out int iBatches)
    {
        string sAll = "", sRecords;
        bool bMore;
        iBatches = 0;
        Assert.True(sforce.OpenConduit(cType));
        do
        {
            bMore = sforce.GetRecordsAsString(out sRecords);
            sAll += sRecords;
            iBatches++;
        } while (bMore);
        return sAll.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToArray();
    }

    [Fact]
    public void EmptyPathsWriteNoLog()
    {
        // OpenConduit logs; with a path of "" that write would throw.
        int iBatches;
        ReadAll(Connected(), 'M', out iBatches);
    }

    [Fact]
    public void WrongPasswordFailsAndLogsTheError()
    {
        string sLog = Path.GetTempFileName(), sErrorLog = Path.GetTempFileName();
        SForce.SForce sforce = new SForce.SForce();
        sforce.SetLogPaths(sLog, sErrorLog);

        // Closes the dialog that the refused login shows.
        Timer timer = new Timer();
        timer.Interval = 300;
        timer.Tick += (o, e) => { if (Application.OpenForms.Count > 0) Application.OpenForms[0].Close(); };
        timer.Start();
        Assert.False(sforce.Connect("user", "wrong"));
        timer.Stop();

        Assert.Contains("INVALID_LOGIN", File.ReadAllText(sErrorLog));
        Assert.Contains("ERROR: See errorlog line 1", File.ReadAllText(sLog));
    }

    [Fact]
    public void ReadsEveryRecordOnceThroughSeveralBatches()
    {
        SForce.SForce sforce = Connected();
        string sIds;
        string sPost = string.Concat(Enumerable.Range(0, 260).Select(i => "Add\tContact\tk" + i + "\tLastName=N" + i + "\r\n"));
        // 260 records come back in two batches, which proves that ReadAll stitches batches
        // together without losing or repeating rows.
        Assert.True(sforce.UpdateData(sPost, 260, 0, 0, out sIds));

        int iBatches;
        string[][] saRecords = ReadAll(sforce, 'A', out iBatches);
        Assert.Equal(2, iBatches);
        Assert.Equal(260, saRecords.Select(r => r[0]).Distinct().Count());
        Assert.Equal(260, saRecords.Length);
    }

    [Fact]
    public void AddsUpdatesAndDeletesFromPostedLines()
    {
        SForce.SForce sforce = Connected();
        string sIds;
        Assert.True(sforce.UpdateData("Add\tAccount\tf1\tName=One\tPhone=11\r\nAdd\tAccount\tf2\tName=Two\r\n", 2, 0, 0, out sIds));
        // Each returned line pairs the caller's key with the new Id, in posting order.
        string[] saIds = sIds.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, saIds.Length);
        Assert.StartsWith("f1\t", saIds[0]);
        Assert.StartsWith("f2\t", saIds[1]);
        string sId1 = saIds[0].Split('\t')[1], sId2 = saIds[1].Split('\t')[1];

        // Values come encoded: 0x05 stands for '='.
        Assert.True(sforce.UpdateData("Update\tAccount\t" + sId1 + "\tName=A\u0005B\r\nDelete\t" + sId2 + "\r\n", 0, 1, 1, out sIds));

        int iBatches;
        string[][] saRecords = ReadAll(sforce, 'C', out iBatches);
        Assert.Single(saRecords);
        Assert.Equal(sId1, saRecords[0][0]);
        Assert.Equal("A\u0005B", saRecords[0][2]);
        // Phone keeps "11" because the update set only Name, and the single row confirms that f2
        // was deleted.
        Assert.Equal("11", saRecords[0][4]);

        // A record that fails is logged, and the rest goes on.
        string sLog = Path.GetTempFileName();
        sforce.SetLogPaths(sLog, "");
        // sId2 was deleted above, so this update must fail for that record while UpdateData still
        // returns true.
        Assert.True(sforce.UpdateData("Update\tAccount\t" + sId2 + "\tName=X\r\n", 0, 1, 0, out sIds));
        Assert.Contains("had an error updating", File.ReadAllText(sLog));
    }

    [Fact]
    public void GivesTheServerTime()
    {
        string sTime;
        Assert.True(Connected().GetServerTime(out sTime));
        // The window of a day either way tolerates any time-zone offset between the server's clock
        // and the local one.
        Assert.InRange(DateTime.Parse(sTime), DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
    }
}
