// Stand-in for the web shop's repository and stock services, the shop's other tiers, which can't
// be had here. Serves both at the URLs named by the settings key that the web shop reads, from the
// articles in articles.txt beside this program (ID;description;stock), and carries the telemetry
// context like an instrumented tier.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using apm;
using Microsoft.Win32;

public static class ShopServices
{
    static readonly Dictionary<string, string[]> articles = new Dictionary<string, string[]>();

    public static void Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string line in File.ReadAllLines(Path.Combine(folder, "articles.txt")))
        {
            string[] fields = line.Split(';');
            if (fields.Length == 3)
                articles[fields[0]] = fields;
        }

        RegistryKey settings = Registry.LocalMachine.OpenSubKey(@"Software\Evnerix app.telemetry\OnlineShopSample");
        Thread repository = Serve((string)settings.GetValue("RepositoryServiceUrl"), "Repository Service", Repository);
        Thread stock = Serve((string)settings.GetValue("StockServiceUrl"), "Stock Service", Stock);
        repository.Join();
        stock.Join();
    }

    static Thread Serve(string url, string name, Func<string, string> answer)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(new Uri(url).GetLeftPart(UriPartial.Authority) + "/");
        listener.Start();
        Console.WriteLine(name + " at " + url);
        APMApplication application = new APMApplication("Evnerix app.telemetry", "Demo", "Backend Service", name);
        Thread thread = new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string telemetry = context.Request.Headers["TelemetryContext"];
                if (telemetry != null)
                    application.AttachContext(Convert.FromBase64String(telemetry));
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] syncMark = null;
                application.GetSyncMark(ref syncMark);
                application.ReleaseContext();
                byte[] data = Encoding.UTF8.GetBytes(answer(body));
                context.Response.AddHeader("TelemetrySyncMark", Convert.ToBase64String(syncMark));
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        });
        thread.Start();
        return thread;
    }

    // "<article id>,<offset>,<size>": the description from offset, at most size characters.
    static string Repository(string body)
    {
        string[] fields = body.Split(',');
        string[] article;
        int offset, size;
        if (fields.Length != 3 || !articles.TryGetValue(fields[0], out article)
            || !int.TryParse(fields[1], out offset) || !int.TryParse(fields[2], out size)
            || offset < 0 || size < 0 || offset >= article[1].Length)
            return "";
        return article[1].Substring(offset, Math.Min(size, article[1].Length - offset));
    }

    // "ID=<article id>,THREADS=<n>": the article's availability.
    static string Stock(string body)
    {
        string id = body.Split(',')[0];
        id = id.StartsWith("ID=") ? id.Substring(3) : id;
        string[] article;
        if (!articles.TryGetValue(id, out article))
            return "Unknown article " + id;
        return article[2] == "0" ? "Out of stock" : article[2] + " in stock";
    }
}
