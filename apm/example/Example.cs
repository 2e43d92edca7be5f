/*
 * Sets up one application with a filter value and one module with event 1, opens a context under
 * that filter, and sends an enter event, a two-value event, a leave event and a report inside it.
 * It then prints what the agent answers. The thread's transaction is detached and its id handed to
 * a second thread, which attaches it, prints the context there and releases it.
 */
using System;
using System.Threading;
using apm;

// Registers an application and a module, sends events inside a context and a report, and prints
// what the agent answers.
public static class Example
{
    public static void Main()
    {
        APMApplication application = new APMApplication("Example", "Example", "Console", "Example");
        application.RegisterFilterValue("Run", "One run of the example");
        APMModule module = new APMModule("Example Module");
        module.RegisterEvent(1, "Work", "Item;Count");

        application.CreateContext("Run");
        module.Event(1, APM.EVENT_LEVEL_NORMAL, APM.FLAG_ENTER);
        APMParameter param = new APMParameter();
        param.AddString("apples");
        param.AddInt32(3);
        module.EventParam(1, APM.EVENT_LEVEL_NORMAL, APM.FLAG_NONE, param);
        module.EventStr(1, APM.EVENT_LEVEL_NORMAL, APM.FLAG_LEAVE, "done");
        application.Report("Run", "Example/Result", "3 apples");

        byte[] context = null;
        Console.WriteLine("context: " + application.GetContext(ref context) + " " + BitConverter.ToString(context));
        Console.WriteLine("connected: " + APM.IsConnected());
        string message = "";
        Console.WriteLine("compatible: " + APM.IsCompatible(ref message) + " (" + message + ")");

        ulong transaction;
        Console.WriteLine("detached: " + APM.DetachThread(out transaction) + ", transaction " + transaction);
        Thread other = new Thread(() =>
        {
            APM.AttachThread(transaction);
            byte[] attached = null;
            Console.WriteLine("attached on another thread: " + application.GetContext(ref attached) + " " + BitConverter.ToString(attached));
            application.ReleaseContext();
        });
        other.Start();
        // Join keeps Main alive until the second thread has printed and released the context.
        other.Join();
    }
}
