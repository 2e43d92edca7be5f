/*
 * xUnit tests drive the apm classes and then check the agent log through AgentLog.Own, which keeps
 * only this process's lines that contain every given text. Most checks use Assert.Single, so each
 * test uses its own application, module and key names and matches none of another test's lines.
 * The context tests move a transaction to a second thread, either by its context bytes with
 * AttachContext or by the id from DetachThread with AttachThread, and check that the second thread
 * sees the same context.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using apm;
using Xunit;

public class SdkTests
{
    /// <summary>
    /// Blocks until the work ends, so locals that the lambda writes are final when the caller
    /// asserts, and the work runs on a new thread rather than the test thread.
    /// </summary>
    static void OnOtherThread(ThreadStart work)
    {
        Thread thread = new Thread(work);
        thread.Start();
        thread.Join();
    }

    [Fact]
    public void ApplicationRegistersFilterValuesIsFoundAsCurrentAndUnregisters()
    {
        APMApplication application = new APMApplication("Registration App", "Registration Id", "Registration Tier", "Registration TierId");
        application.RegisterFilterValue("Registration Filter", "Registration filter description");
        application.CreateContext("Registration Filter");
        // Goes through GetCurrent rather than application, so the report logged under Registration
        // App shows that creating the context made this application current.
        APMApplication.GetCurrent().Report("Registration Filter", "Registration/Current", "found");
        application.ReleaseContext();
        application.Unregister();

        Assert.Single(AgentLog.Own("register-application", "name=\"Registration App\" id=\"Registration Id\" tier=\"Registration Tier\" tierid=\"Registration TierId\""));
        Assert.Single(AgentLog.Own("create-context application=\"Registration App\" filter=\"Registration Filter\" description=\"Registration filter description\""));
        // Own needs every text in the same line but not next to each other, so this check skips
        // whatever fields stand between application and key.
        Assert.Single(AgentLog.Own("report application=\"Registration App\"", "key=\"Registration/Current\""));
        Assert.Single(AgentLog.Own("unregister-application", "name=\"Registration App\""));
    }

    [Fact]
    public void ModuleSendsPlainStringAndParameterEvents()
    {
        APMApplication application = new APMApplication("Events App", "Events", "", "");
        APMModule module = new APMModule("Events Module");
        module.RegisterEvent(7, "Events Event", "Count;Total;Name");
        application.CreateContext("");
        module.Event(7, APM.EVENT_LEVEL_NORMAL, APM.FLAG_ENTER);
        module.EventStr(7, APM.EVENT_LEVEL_DETAIL, APM.FLAG_NONE, "Events text");
        APMParameter param = new APMParameter();
        param.AddInt32(42);
        // 1UL << 40 is 1099511627776, the middle number in the expected values text, which joins
        // the values with semicolons in the order they were added.
        param.AddInt64(1UL << 40);
        param.AddString("Events value");
        module.EventParam(7, APM.EVENT_LEVEL_DEBUG, APM.FLAG_LEAVE, param);
        byte[] context = null;
        application.GetContext(ref context);
        application.ReleaseContext();

        string events = "event module=\"Events Module\" event=7 description=\"Events Event\"";
        // Matching the context's hex ties each event to the context created above; the expected
        // lines show the NORMAL, DETAIL and DEBUG levels logged as 50, 60 and 70, and ENTER, NONE
        // and LEAVE logged as flags 1, 0 and 2.
        Assert.Single(AgentLog.Own(AgentLog.Hex(context), events, "level=50 flags=1"));
        Assert.Single(AgentLog.Own(AgentLog.Hex(context), events, "level=60 flags=0 values=\"Events text\""));
        Assert.Single(AgentLog.Own(AgentLog.Hex(context), events, "level=70 flags=2 values=\"42;1099511627776;Events value\""));
    }

    [Fact]
    public void ContextAndSyncMarkCarryTheTransactionToAnotherThread()
    {
        APMApplication application = new APMApplication("Transaction App", "Transaction", "", "");
        APMModule module = new APMModule("Transaction Module");
        application.CreateContext("");
        byte[] context = null, syncMark = null;
        Assert.True(application.GetContext(ref context));
        Assert.True(application.GetSyncMark(ref syncMark));
        // Right after CreateContext, the sync mark is expected to equal the context bytes, and
        // after the release this thread has no active context.
        Assert.Equal(context, syncMark);
        application.ReleaseContext();
        Assert.False(application.HasActiveContext(0));

        bool attached = false;
        OnOtherThread(() =>
        {
            application.AttachContext(context);
            attached = application.HasActiveContext(0);
            // Event 1 was never registered on this module; the check below matches only the module
            // name and the context.
            module.Event(1, 0, 0);
            application.SetSyncMark(syncMark);
            application.ReleaseContext();
        });

        Assert.True(attached);
        Assert.Single(AgentLog.Own(AgentLog.Hex(context), "event module=\"Transaction Module\""));
        Assert.Single(AgentLog.Own("sync-mark mark=" + AgentLog.Hex(syncMark)));
    }

    [Fact]
    public void ReportsReachTheAgent()
    {
        APMApplication application = new APMApplication("Reports App", "Reports", "", "");
        byte[] data = new byte[1024];
        application.Report("Reports Filter", "Reports/Report", "Reports description");
        application.ReportValue("Reports/Report", "Reports Key", "12");
        application.ReportContent("Reports/Report", "report.bin", "application/octet-stream", ref data);
        // The 32-bit library is missing here: its call throws and the 64-bit one sends the file.
        MemoryStream file = new MemoryStream(new byte[] { 1, 2, 3 });
        APM.has32BitLibrary = true;
        application.ReportFile("Reports/Report", "report.txt", "text/plain", file);

        // GetIUnknownForObject adds one reference and Release returns the count left, so 0 means
        // ReportFile kept no COM reference to the stream's wrapper.
        Assert.Equal(0, Marshal.Release(Marshal.GetIUnknownForObject(file)));

        Assert.Single(AgentLog.Own("report application=\"Reports App\" filter=\"Reports Filter\" key=\"Reports/Report\" description=\"Reports description\""));
        Assert.Single(AgentLog.Own("report-value application=\"Reports App\" key=\"Reports/Report\" name=\"Reports Key\" value=\"12\""));
        Assert.Single(AgentLog.Own("report-content application=\"Reports App\" key=\"Reports/Report\" file=\"report.bin\" type=\"application/octet-stream\" size=1024"));
        Assert.Single(AgentLog.Own("report-file application=\"Reports App\" key=\"Reports/Report\" file=\"report.txt\" type=\"text/plain\""));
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
        APMApplication application = new APMApplication("Detach App", "Detach", "", "");
        application.CreateContext("");
        byte[] context = null;
        application.GetContext(ref context);
        ulong transaction;
        Assert.True(APM.DetachThread(out transaction));
        // Detaching leaves this thread with no active context; the second thread gets the
        // transaction back by its id alone and must read the same bytes.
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
        // The starting values are the opposite of the expected ones, so a lambda that never wrote
        // them fails the asserts.
        bool hasContext = true, hasSyncMark = true, detached = true;
        ulong transaction = 1;
        OnOtherThread(() =>
        {
            hasContext = application.GetContext(ref context);
            hasSyncMark = application.GetSyncMark(ref syncMark);
            detached = APM.DetachThread(out transaction);
        });

        Assert.False(hasContext || hasSyncMark || detached);
        // Failed reads are still expected to fill the arrays with CONTEXT_SIZE bytes instead of
        // leaving them null, and a failed detach sets the id to 0.
        Assert.Equal(new byte[APM.CONTEXT_SIZE], context);
        Assert.Equal(new byte[APM.CONTEXT_SIZE], syncMark);
        Assert.Equal(0UL, transaction);
    }
}
