using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using apm;
using Xunit;

public class SdkTests
{
    static void OnOtherThread(ThreadStart work)
    {
        Thread thread = new Thread(work);
        thread.Start();
        thread.Join();
    }

    [Fact]
    public void ApplicationRegistersFilterValuesIsFoundAsCurrentAndUnregisters()
    {
        APMApplication application = new APMApplication("Job1 App", "Job1 Id", "Job1 Tier", "Job1 TierId");
        application.RegisterFilterValue("Job1 Filter", "Job1 filter description");
        application.CreateContext("Job1 Filter");
        APMApplication.GetCurrent().Report("Job1 Filter", "Job1/Current", "found");
        application.ReleaseContext();
        application.Unregister();

        Assert.Single(AgentLog.Own("register-application", "name=\"Job1 App\" id=\"Job1 Id\" tier=\"Job1 Tier\" tierid=\"Job1 TierId\""));
        Assert.Single(AgentLog.Own("create-context application=\"Job1 App\" filter=\"Job1 Filter\" description=\"Job1 filter description\""));
        Assert.Single(AgentLog.Own("report application=\"Job1 App\"", "key=\"Job1/Current\""));
        Assert.Single(AgentLog.Own("unregister-application", "name=\"Job1 App\""));
    }

    [Fact]
    public void ModuleSendsPlainStringAndParameterEvents()
    {
        APMApplication application = new APMApplication("Job2 App", "Job2", "", "");
        APMModule module = new APMModule("Job2 Module");
        module.RegisterEvent(7, "Job2 Event", "Count;Total;Name");
        application.CreateContext("");
        module.Event(7, APM.EVENT_LEVEL_NORMAL, APM.FLAG_ENTER);
        module.EventStr(7, APM.EVENT_LEVEL_DETAIL, APM.FLAG_NONE, "Job2 text");
        APMParameter param = new APMParameter();
        param.AddInt32(42);
        param.AddInt64(1UL << 40);
        param.AddString("Job2 value");
        module.EventParam(7, APM.EVENT_LEVEL_DEBUG, APM.FLAG_LEAVE, param);
        byte[] context = null;
        application.GetContext(ref context);
        application.ReleaseContext();

        string events = "event module=\"Job2 Module\" event=7 description=\"Job2 Event\"";
        Assert.Single(AgentLog.Own(AgentLog.Hex(context), events, "level=50 flags=1"));
        Assert.Single(AgentLog.Own(AgentLog.Hex(context), events, "level=60 flags=0 values=\"Job2 text\""));
        Assert.Single(AgentLog.Own(AgentLog.Hex(context), events, "level=70 flags=2 values=\"42;1099511627776;Job2 value\""));
    }

    [Fact]
    public void ContextAndSyncMarkCarryTheTransactionToAnotherThread()
    {
        APMApplication application = new APMApplication("Job3 App", "Job3", "", "");
        APMModule module = new APMModule("Job3 Module");
        application.CreateContext("");
        byte[] context = null, syncMark = null;
        Assert.True(application.GetContext(ref context));
        Assert.True(application.GetSyncMark(ref syncMark));
        Assert.Equal(context, syncMark);
        application.ReleaseContext();
        Assert.False(application.HasActiveContext(0));

        bool attached = false;
        OnOtherThread(() =>
        {
            application.AttachContext(context);
            attached = application.HasActiveContext(0);
            module.Event(1, 0, 0);
            application.SetSyncMark(syncMark);
            application.ReleaseContext();
        });

        Assert.True(attached);
        Assert.Single(AgentLog.Own(AgentLog.Hex(context), "event module=\"Job3 Module\""));
        Assert.Single(AgentLog.Own("sync-mark mark=" + AgentLog.Hex(syncMark)));
    }

    [Fact]
    public void ReportsReachTheAgent()
    {
        APMApplication application = new APMApplication("Job4 App", "Job4", "", "");
        byte[] data = new byte[1024];
        application.Report("Job4 Filter", "Job4/Report", "Job4 description");
        application.ReportValue("Job4/Report", "Job4 Key", "12");
        application.ReportContent("Job4/Report", "job4.bin", "application/octet-stream", ref data);
        // The 32-bit library is missing here: its call throws and the 64-bit one sends the file.
        MemoryStream file = new MemoryStream(new byte[] { 1, 2, 3 });
        APM.has32BitLibrary = true;
        application.ReportFile("Job4/Report", "job4.txt", "text/plain", file);

        Assert.Equal(0, Marshal.Release(Marshal.GetIUnknownForObject(file)));

        Assert.Single(AgentLog.Own("report application=\"Job4 App\" filter=\"Job4 Filter\" key=\"Job4/Report\" description=\"Job4 description\""));
        Assert.Single(AgentLog.Own("report-value application=\"Job4 App\" key=\"Job4/Report\" name=\"Job4 Key\" value=\"12\""));
        Assert.Single(AgentLog.Own("report-content application=\"Job4 App\" key=\"Job4/Report\" file=\"job4.bin\" type=\"application/octet-stream\" size=1024"));
        Assert.Single(AgentLog.Own("report-file application=\"Job4 App\" key=\"Job4/Report\" file=\"job4.txt\" type=\"text/plain\""));
    }

    [Fact]
    public void AgentIsConnectedAndCompatible()
    {
        string message = "";
        Assert.True(APM.IsConnected());
        Assert.True(APM.IsCompatible(ref message));
        Assert.Matches(new Regex(@"\.8118$"), message);
    }

    [Fact]
    public void DetachedTransactionMovesToAnotherThread()
    {
        APMApplication application = new APMApplication("Job6 App", "Job6", "", "");
        application.CreateContext("");
        byte[] context = null;
        application.GetContext(ref context);
        ulong transaction;
        Assert.True(APM.DetachThread(out transaction));
        Assert.False(application.HasActiveContext(0));

        byte[] moved = null;
        bool found = false;
        OnOtherThread(() =>
        {
            APM.AttachThread(transaction);
            found = application.GetContext(ref moved);
            application.ReleaseContext();
        });

        Assert.True(found);
        Assert.Equal(context, moved);
    }

    [Fact]
    public void WithoutContextNothingIsReadOrDetached()
    {
        APMApplication application = new APMApplication("Branch App", "Branch", "", "");
        byte[] context = null, syncMark = null;
        bool hasContext = true, hasSyncMark = true, detached = true;
        ulong transaction = 1;
        OnOtherThread(() =>
        {
            hasContext = application.GetContext(ref context);
            hasSyncMark = application.GetSyncMark(ref syncMark);
            detached = APM.DetachThread(out transaction);
        });

        Assert.False(hasContext || hasSyncMark || detached);
        Assert.Equal(new byte[APM.CONTEXT_SIZE], context);
        Assert.Equal(new byte[APM.CONTEXT_SIZE], syncMark);
        Assert.Equal(0UL, transaction);
    }
}
