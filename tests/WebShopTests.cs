using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Through the site that start.sh serves on 127.0.0.1:8080 (the README's test command starts it).
public class WebShopTests : IClassFixture<WebShopTests.RestartedServices>
{
    const string Site = "http://127.0.0.1:8080/";

    // The service stand-ins that a test restarted after stopping them, stopped after the last test.
    public class RestartedServices : IDisposable
    {
        /// <summary>
        /// Stays null unless the status test restarted the services, so Dispose kills only a
        /// process started here.
        /// </summary>
        public Process Services;

        public void Dispose()
        {
            if (Services != null)
                Services.Kill();
        }
    }

    readonly RestartedServices restarted;

    public WebShopTests(RestartedServices restarted)
    {
        this.restarted = restarted;
    }

    /// <summary>
    /// Takes the first input tag with that name, then its value attribute, HTML-decoded; a missing
    /// tag or value leaves the group empty, so the field reads as an empty string instead of
    /// throwing.
    /// </summary>
    static string Field(string page, string name)
    {
        Match m = Regex.Match(page, "<input[^>]*name=\"" + name + "\"[^>]*>");
        Match value = Regex.Match(m.Value, "value=\"([^\"]*)\"");
        return WebUtility.HtmlDecode(value.Groups[1].Value);
    }

    // Loads the page and posts its form with the given fields, as a browser's button press does.
    static string Post(string page, params string[] fields)
    {
        // The page is loaded first so the post carries back its current __VIEWSTATE and
        // __EVENTVALIDATION; the other fields come as name and value pairs, so an odd count throws
        // on fields[i + 1].
        using (WebClient client = new WebClient())
        {
            string form = client.DownloadString(Site + page);
            NameValueCollection values = new NameValueCollection();
            foreach (string hidden in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
                values[hidden] = Field(form, hidden);
            for (int i = 0; i < fields.Length; i += 2)
                values[fields[i]] = fields[i + 1];
            return Encoding.UTF8.GetString(client.UploadValues(Site + page, values));
        }
    }

    static string Order(string article, string apmcontext)
    {
        // Passing the mark that an earlier page returned logs this order under that same context,
        // as the first test checks.
        return Post("WebShop.aspx", "box", article, "button", "Order", "apmcontext", apmcontext);
    }

    static string Hex(string base64)
    {
        return AgentLog.Hex(Convert.FromBase64String(base64));
    }

    /// <summary>
    /// The count is not limited to this process's id, because the site logs from its own process;
    /// it counts the event 102 lines of the C# Service module under that context.
    /// </summary>
    static int ProcessEnds(string context)
    {
        return AgentLog.Lines().Count(l => l.Contains(" " + Hex(context) + " event module=\"C# Service\" event=102 "));
    }

    static WebClient Status(out string answer, string context = null)
    {
        WebClient client = new WebClient();
        if (context != null)
            client.Headers["x-apm-telemetry-context"] = context;
        answer = client.DownloadString(Site + "OnlineShopCS/AJAXHandler.ashx");
        return client;
    }

    [Fact]
    public void OrderShowsArticleAndTheNextOrderContinuesItsTransaction()
    {
        string first = Order("1001", "");
        string mark = Field(first, "apmcontext");
        Assert.Equal("Espresso machine with a steel boiler", Field(first, "description"));
        Assert.Equal("12 in stock", Field(first, "availability"));
        Assert.Equal(1, ProcessEnds(mark));

        string second = Order("1002", mark);
        Assert.Equal("Hand grinder for coffee beans", Field(second, "description"));
        Assert.Equal("Out of stock", Field(second, "availability"));
        // Posting the first page's mark keeps it: the second page returns the same apmcontext, and
        // a second event 102 line appears under it.
        Assert.Equal(mark, Field(second, "apmcontext"));
        Assert.Equal(2, ProcessEnds(mark));
    }

    [Fact]
    public void OrderWithoutArticleIdFindsNothing()
    {
        string page = Order("", "");
        Assert.Equal("", Field(page, "description"));
        Assert.Equal("Unknown article ", Field(page, "availability"));
        Assert.Equal(1, ProcessEnds(Field(page, "apmcontext")));
    }

    [Fact]
    public void StatusAnswersOnlineAndOfflineWithASyncMark()
    {
        // The context is bytes 1 to 16, Base64 encoded; the site must send back exactly this value
        // as its sync mark.
        string answer, context = Convert.ToBase64String(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray());
        using (WebClient client = Status(out answer, context))
        {
            Assert.Equal("{\"stock\":\"online\",\"repository\":\"online\"}", answer);
            Assert.Equal(context, client.ResponseHeaders["x-apm-telemetry-syncmark"]);
        }
        using (WebClient client = Status(out answer))
        {
            Assert.Equal("{\"stock\":\"online\",\"repository\":\"online\"}", answer);
            string own = client.ResponseHeaders["x-apm-telemetry-syncmark"];
            Assert.NotEqual(context, own);
            // Without the header, the site makes its own context under the AJAX Request filter, so
            // the returned mark differs and shows up in that create-context line.
            Assert.Contains(AgentLog.Lines(), l => l.Contains(" " + Hex(own) + " create-context application=\"Evnerix app.telemetry\" filter=\"AJAX Request\""));
        }

        string services = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/shopservices/bin/Debug/net48/ShopServices.exe");
        Process.Start("pkill", "-f ShopServices.exe").WaitForExit();
        try
        {
            Status(out answer).Dispose();
            Assert.Equal("{\"stock\":\"offline\",\"repository\":\"offline\"}", answer);
        }
        finally
        {
            // Restarted in finally so later tests find the services even if the offline assert
            // fails; the loop polls at most 100 times and sleeps 100 ms after each poll, about 10
            // seconds.
            restarted.Services = Process.Start(new ProcessStartInfo("mono", services) { UseShellExecute = false });
            for (int i = 0; i < 100 && answer.Contains("offline"); i++, Thread.Sleep(100))
                Status(out answer).Dispose();
        }
        Assert.Equal("{\"stock\":\"online\",\"repository\":\"online\"}", answer);
    }

    static void CheckStockServiceWithoutSettings()
    {
        AppDomain.CurrentDomain.SetData("online", new WebShop().CheckStockService());
    }

    // A shop in its own domain over a registry without the settings key uses the default URLs.
    [Fact]
    public void WithoutItsSettingsKeyTheShopReachesTheStockServiceAtItsDefaultUrl()
    {
        string settings = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
        // Restored in finally, so later tests see the original registry path.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry without settings"));
        AppDomain shop = AppDomain.CreateDomain("Without settings", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            shop.DoCallBack(CheckStockServiceWithoutSettings);
            Assert.True((bool)shop.GetData("online"));
        }
        finally
        {
            AppDomain.Unload(shop);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", settings);
        }
    }

    [Fact]
    public void OptionsShowAndSaveTheSettingsThatTheShopUses()
    {
        using (WebClient client = new WebClient())
        {
            string page = client.DownloadString(Site + "SoftwareTelemetrySampleCS/Options.aspx");
            // These are the expected defaults; the finally below saves them back, so other tests
            // and reruns start from 1 and 10.
            Assert.Equal("1", Field(page, "requestsize"));
            Assert.Equal("10", Field(page, "workerthreads"));
        }
        try
        {
            string saved = Post("SoftwareTelemetrySampleCS/Options.aspx", "requestsize", "4", "workerthreads", "3", "settings", "Save");
            Assert.Equal("4", Field(saved, "requestsize"));
            string mark = Field(Order("1003", ""), "apmcontext");
            string[] lines = AgentLog.Lines().Where(l => l.Contains(" " + Hex(mark) + " ")).ToArray();
            // After saving 3 worker threads and a request size of 4, event 101 logs them as "3;4",
            // with worker threads first.
            Assert.Contains(lines, l => l.Contains("event=101 description=\"Process Parameters\" level=0 flags=0 values=\"3;4\""));
            Assert.Equal(7, lines.Count(l => l.Contains("event=111") && l.Contains("flags=1")));
        }
        finally
        {
            Post("SoftwareTelemetrySampleCS/Options.aspx", "requestsize", "1", "workerthreads", "10", "settings", "Save");
        }
    }
}
