/*
 * WebShopWebMethod opens a telemetry context and posts the article id from box to a repository
 * service, fetched in chunks, and to a stock service. It shows the replies in the description and
 * availability boxes. The telemetry objects live in static fields, registered by the first
 * instance constructed and shared by all requests, including the AJAX handler, which builds a
 * WebShop only to reuse them and the two probes. Each outbound call sends the current context in a
 * TelemetryContext header and hands any returned TelemetrySyncMark to SetSyncMark. The page keeps
 * its own sync mark in a hidden field between postbacks.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Services;
using System.Web.Services.Protocols;
using apm;
using Microsoft.Win32;

public class WebShop : System.Web.UI.Page
{
    /// <summary>
    /// Event ids, each registered once in the constructor with a display name and parameter labels.
    /// The same id is passed when emitting both its enter and leave markers.
    /// </summary>
    public const ulong EVENT_PROCESS_START = 100;
    public const ulong EVENT_PROCESS_PARAMS = 101;
    public const ulong EVENT_PROCESS_END = 102;
    public const ulong EVENT_GET_REPOSITORY_DATA = 110;
    public const ulong EVENT_GET_REPOSITORY_DATA_REQUEST = 111;
    public const ulong EVENT_GET_STOCK_SERVICE_DATA = 120;
    public const ulong EVENT_GET_STOCK_SERVICE_DATA_REQUEST = 121;

    /// <summary>
    /// These stay null until the first WebShop is constructed, since only the registration block
    /// assigns them.
    /// </summary>
    public static APMModule g_samplemodule;
    public static APMModule g_repositorymodule;
    public static APMModule g_stockmodule;

    public static APMApplication g_application;

    public int m_requestsize;
    public int m_workerthreads;
    public string m_stockserviceurl;
    public string m_repositoryserviceurl;

    protected HiddenField apmcontext;
    protected Label label;
    protected TextBox box;
    protected Button button;
    protected Label desclabel;
    protected TextBox description;
    protected Label availlabel;
    protected TextBox availability;

    /// <summary>
    /// Read and set only while holding g_registerlock, so concurrent first requests register the
    /// application and modules just once.
    /// </summary>
    public static bool g_registered = false;
    static readonly object g_registerlock = new object();

    public WebShop()
    {
        lock (g_registerlock)
        {
            if (g_registered == false)
            {
                g_application = new APMApplication("Evnerix app.telemetry", "Demo", "Frontend Service", "Online Shop");
                g_application.RegisterFilterValue("Article ID", "Query");
                g_application.RegisterFilterValue("AJAX Request", "Online Check");

                g_samplemodule = new APMModule("C# Service");
                g_samplemodule.RegisterEvent(EVENT_PROCESS_START, "Process Request Start", "");
                // The ';'-separated labels match, in order, the two Int32 values that
                // WebShopWebMethod adds to this event.
                g_samplemodule.RegisterEvent(EVENT_PROCESS_PARAMS, "Process Parameters", "Thread Counter;Request Size");
                g_samplemodule.RegisterEvent(EVENT_PROCESS_END, "Process Request End", "");

                g_repositorymodule = new APMModule("Repository Request");
                g_repositorymodule.RegisterEvent(EVENT_GET_REPOSITORY_DATA, "Get Repository Data", "Request Size");
                g_repositorymodule.RegisterEvent(EVENT_GET_REPOSITORY_DATA_REQUEST, "Get Repository Data", "");

                g_stockmodule = new APMModule("Stock Request");
                g_stockmodule.RegisterEvent(EVENT_GET_STOCK_SERVICE_DATA, "Get Stock Data", "Thread Count");
                g_stockmodule.RegisterEvent(EVENT_GET_STOCK_SERVICE_DATA_REQUEST, "Get Stock Data HTTP Request", "");
                g_registered = true;

            }
        }

        // These defaults are set per instance, so values saved on the Options page take effect on
        // the next request.
        m_requestsize = 1;
        m_workerthreads = 10;
        m_repositoryserviceurl = "http://localhost:85/OnlineShopRepository/OnlineShopRepository.dll";
        m_stockserviceurl = "http://localhost:8085/";

        try
        {
            RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software");
            RegistryKey apmreg = reg.OpenSubKey("Evnerix app.telemetry");
            RegistryKey appreg = apmreg.OpenSubKey("OnlineShopSample");

            // A missing value returns the given default, but a null key or a wrong-typed value
            // throws into the empty catch. Fields assigned before the throw keep their registry
            // values. For example, a string RequestSize leaves all four defaults in place.
            m_requestsize = (int)appreg.GetValue("RequestSize", 1);
            m_workerthreads = (int)appreg.GetValue("WorkerThreads", 10);
            m_repositoryserviceurl = (string)appreg.GetValue("RepositoryServiceUrl", m_repositoryserviceurl);
            m_stockserviceurl = (string)appreg.GetValue("StockServiceUrl", m_stockserviceurl);
        }
        catch
        {

        }

    }
    public void WebShopWebMethod(System.Object sender, EventArgs e)
    {
        g_application.CreateContext("Article ID"); // set name for the created context, filterable with the filter entry "Article ID"

        // is there an existing apm context
        if (this.apmcontext.Value != "")
        {
            // The hidden field holds the sync mark stored at the end of the previous postback. It
            // is decoded without a guard, so it must be valid Base64.
            byte[] telemetry = Convert.FromBase64String(this.apmcontext.Value);
            g_application.AttachContext(telemetry);
        }

        // This FLAG_ENTER is matched by the FLAG_LEAVE on EVENT_PROCESS_END after both service
        // calls, bracketing the whole request.
        g_samplemodule.Event(EVENT_PROCESS_START, APM.EVENT_LEVEL_LOG, APM.FLAG_ENTER);

        APMParameter param = new APMParameter();
        // AddInt32 takes uint, so the int settings are cast; a negative value wraps, e.g. -1
        // becomes 4294967295.
        param.AddInt32((uint)m_workerthreads);
        param.AddInt32((uint)m_requestsize);
        g_samplemodule.EventParam(EVENT_PROCESS_PARAMS, APM.EVENT_LEVEL_LOG, APM.FLAG_NONE, param);

        // The repository is queried before the stock service, and both use box.Text as the article
        // id.
        GetRepositoryInfo();
        GetStockServiceInfo();

        g_samplemodule.Event(EVENT_PROCESS_END, APM.EVENT_LEVEL_LOG, APM.FLAG_LEAVE);

        // Storing the mark in the hidden field makes the browser post it back, so the next call
        // attaches it above and continues the same trace. ReleaseContext comes last, after the
        // mark is taken.
        byte[] syncmark = new byte[APM.CONTEXT_SIZE];
        g_application.GetSyncMark(ref syncmark);
        string syncmarkstr = Convert.ToBase64String(syncmark);
        this.apmcontext.Value = syncmarkstr;

        g_application.ReleaseContext();
    }


   public void GetRepositoryInfo()
    {
       g_repositorymodule.EventStr(EVENT_GET_REPOSITORY_DATA, APM.EVENT_LEVEL_DETAIL, APM.FLAG_ENTER, m_requestsize.ToString()); // Checkpoint param: event id, event group ,event marker, detail description

        // we load the data in loop from the service
        int offset = 0;
        string data = "";
        string fulldata = "";
        HttpWebRequest req;
        byte[] telemetry = null;
        // Each pass posts "id,offset,size", appends the reply, and moves offset on by
        // m_requestsize. With size 4 and replies "abcd" then "ef", requests go out at offsets 0
        // and 4, the short reply ends the loop, and fulldata is "abcdef". A size of 0 or less
        // makes exactly one request.
        do
        {
            g_repositorymodule.Event(EVENT_GET_REPOSITORY_DATA_REQUEST, APM.EVENT_LEVEL_DETAIL, APM.FLAG_ENTER); // Checkpoint param: event id, event group ,event marker
            req = (HttpWebRequest)WebRequest.Create(m_repositoryserviceurl);
            req.Method = "POST";

            // The context is fetched again on each pass, after any sync mark adopted from the
            // previous response.
            g_application.GetContext(ref telemetry);

            string telemetryStr = Convert.ToBase64String(telemetry);
            req.Headers.Add("TelemetryContext", telemetryStr);

            req.ContentType = "text/plain";
            string parameter = box.Text + "," + offset.ToString() + "," + m_requestsize.ToString();
            // This is the UTF-8 byte count, matching StreamWriter's default UTF-8 encoding, so an
            // id with non-ASCII characters is sized correctly.
            req.ContentLength = Encoding.UTF8.GetByteCount(parameter);
            Stream stream = req.GetRequestStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(parameter);
            writer.Close();

            HttpWebResponse response = (HttpWebResponse)req.GetResponse();
            string syncMark = response.GetResponseHeader("TelemetrySyncMark");
            if (syncMark != null)
                g_application.SetSyncMark(Convert.FromBase64String(syncMark));
            StreamReader sr = new StreamReader(response.GetResponseStream());
            data = sr.ReadToEnd();
            fulldata += data;
            offset += m_requestsize;
            sr.Close();
            response.Close();
            g_repositorymodule.Event(EVENT_GET_REPOSITORY_DATA_REQUEST, APM.EVENT_LEVEL_DETAIL, APM.FLAG_LEAVE); // Checkpoint param: event id, event group ,event marker

        } while (m_requestsize > 0 && data.Length >= m_requestsize);

        description.Text = fulldata;
        g_repositorymodule.Event(EVENT_GET_REPOSITORY_DATA, APM.EVENT_LEVEL_DETAIL, APM.FLAG_LEAVE); // Checkpoint param: event id, event group ,event marker
    }

   private void GetStockServiceInfo()
   {
       // The enter marker carries the thread count as detail text; the matching leave is the
       // method's last line.
       g_stockmodule.EventStr(EVENT_GET_STOCK_SERVICE_DATA, APM.EVENT_LEVEL_DETAIL, APM.FLAG_ENTER, m_workerthreads.ToString());

       HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_stockserviceurl);
       req.Method = "POST";

       byte[] telemetry = null;
       g_application.GetContext(ref telemetry);

       string telemetryStr = Convert.ToBase64String(telemetry);
       req.Headers.Add("TelemetryContext", telemetryStr);

       req.ContentType = "text/plain";
       // This enter/leave pair, both flagged FLAG_WAIT, brackets writing the request and reading
       // the reply.
       g_stockmodule.Event(EVENT_GET_STOCK_SERVICE_DATA_REQUEST, APM.EVENT_LEVEL_DETAIL, APM.FLAG_ENTER | APM.FLAG_WAIT);
       // For article id 42 and 10 threads the body is "ID=42,THREADS=10".
       string parameter = "ID=" + this.box.Text + ",THREADS=" + m_workerthreads.ToString();
       req.ContentLength = Encoding.UTF8.GetByteCount(parameter);
       Stream stream = req.GetRequestStream();
       StreamWriter writer = new StreamWriter(stream);
       writer.Write(parameter);
       writer.Close();

       HttpWebResponse response = (HttpWebResponse)req.GetResponse();
       string syncMark = response.GetResponseHeader("TelemetrySyncMark");
       if (syncMark != null)
           g_application.SetSyncMark(Convert.FromBase64String(syncMark));

       StreamReader sr = new StreamReader(response.GetResponseStream());
       // The whole reply body becomes the availability text.
       this.availability.Text = sr.ReadToEnd();
       g_stockmodule.Event(EVENT_GET_STOCK_SERVICE_DATA_REQUEST, APM.EVENT_LEVEL_DETAIL, APM.FLAG_LEAVE | APM.FLAG_WAIT);
       sr.Close();
       response.Close();

       g_stockmodule.Event(EVENT_GET_STOCK_SERVICE_DATA, APM.EVENT_LEVEL_DETAIL, APM.FLAG_LEAVE);
   }
   /// <summary>
   /// Probes the repository with an empty id, offset 0 and size 0, then reads and discards the
   /// reply. Any exception while connecting, writing, reading or decoding the sync mark returns
   /// false.
   /// </summary>
   public bool CheckRepositoryService()
   {
       HttpWebRequest req;
       byte[] telemetry = null;
       
       try
       {
           req = (HttpWebRequest)WebRequest.Create(m_repositoryserviceurl);
           req.Method = "POST";

           g_application.GetContext(ref telemetry);

           string telemetryStr = Convert.ToBase64String(telemetry);
           req.Headers.Add("TelemetryContext", telemetryStr);

           req.ContentType = "text/plain";
           string parameter = ",0,0";
           // Character count equals byte count here because the fixed body is ASCII.
           req.ContentLength = parameter.Length;
           Stream stream = req.GetRequestStream();
           StreamWriter writer = new StreamWriter(stream);
           writer.Write(parameter);
           writer.Close();

           HttpWebResponse response = (HttpWebResponse)req.GetResponse();
           string syncMark = response.GetResponseHeader("TelemetrySyncMark");
           if (syncMark != null)
               g_application.SetSyncMark(Convert.FromBase64String(syncMark));
           StreamReader sr = new StreamReader(response.GetResponseStream());
           sr.ReadToEnd();
           sr.Close();
           response.Close();
       }
       catch
       {
           return false;
       }
       return true;
   }
   /// <summary>
   /// Probes the stock service with an empty id and 10 threads. It returns false on any exception
   /// and true once the reply has been read and discarded.
   /// </summary>
   public bool CheckStockService()
   {
       HttpWebRequest req;
       byte[] telemetry = null;

       try
       {

           req = (HttpWebRequest)WebRequest.Create(m_stockserviceurl);
           req.Method = "POST";

           g_application.GetContext(ref telemetry);
           string telemetryStr = Convert.ToBase64String(telemetry);
           req.Headers.Add("TelemetryContext", telemetryStr);

           req.ContentType = "text/plain";
           g_stockmodule.Event(EVENT_GET_STOCK_SERVICE_DATA_REQUEST, APM.EVENT_LEVEL_DETAIL, APM.FLAG_ENTER | APM.FLAG_WAIT);
           string parameter = "ID=,THREADS=10";
           // The fixed body is ASCII, so its Length is also its byte count.
           req.ContentLength = parameter.Length;
           Stream stream = req.GetRequestStream();
           StreamWriter writer = new StreamWriter(stream);
           writer.Write(parameter);
           writer.Close();

           HttpWebResponse response = (HttpWebResponse)req.GetResponse();
           string syncMark = response.GetResponseHeader("TelemetrySyncMark");
           if (syncMark != null)
               g_application.SetSyncMark(Convert.FromBase64String(syncMark));

           StreamReader sr = new StreamReader(response.GetResponseStream());
           sr.ReadToEnd();
           sr.Close();
           response.Close();
       }
       catch
       {
           return false;
       }
       return true;
   }
}
