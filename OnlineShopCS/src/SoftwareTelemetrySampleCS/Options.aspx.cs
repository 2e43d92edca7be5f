/*
 * Shows and saves the request size and worker thread count kept as DWORDs in the OnlineShopSample
 * key under HKLM\Software. WebShop's constructor rereads them for each new page instance. OnInit
 * fills the text boxes from the registry, or with 1 and 10. ModifySettings parses the boxes and
 * writes both values back.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.Win32;

namespace SoftwareTelemetrySampleCS
{
    public class Options : System.Web.UI.Page
    {
        public int m_requestsize;
        public int m_workerthreads;

        protected HtmlForm form1;
        protected Label requestsizelabel;
        protected TextBox requestsize;
        protected Label workerthreadslabel;
        protected TextBox workerthreads;
        protected Button settings;

        protected void Page_Load(object sender, System.EventArgs e)
        {
        }

        protected void ModifySettings(Object sender, EventArgs e)
        {
            // Convert.ToInt32 throws FormatException on non-numeric text and OverflowException
            // outside the Int32 range, before anything is written to the registry.
            m_requestsize = Convert.ToInt32(requestsize.Text);
            m_workerthreads = Convert.ToInt32(workerthreads.Text);

            RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software");
            RegistryKey apmreg = reg.OpenSubKey("Evnerix app.telemetry", true) ?? Registry.LocalMachine.CreateSubKey(@"Software\Evnerix app.telemetry");
            RegistryKey appreg = apmreg.CreateSubKey("OnlineShopSample");
            appreg.SetValue("RequestSize", m_requestsize, RegistryValueKind.DWord);
            appreg.SetValue("WorkerThreads", m_workerthreads, RegistryValueKind.DWord);
            appreg.Close();
            apmreg.Close();
            reg.Close();
        }

   

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            try
            {
                m_requestsize = 1;
                m_workerthreads = 10;

                RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software");
                RegistryKey apmreg = reg.OpenSubKey("Evnerix app.telemetry");
                RegistryKey appreg = apmreg.OpenSubKey("OnlineShopSample");

                // If either key is absent, the next OpenSubKey or GetValue call is made on null
                // and throws, and a non-integer value fails the cast. The empty catch then keeps
                // the defaults, though a value already read stays.
                m_requestsize = (int)appreg.GetValue("RequestSize", 1);
                m_workerthreads = (int)appreg.GetValue("WorkerThreads", 10);
            }
            catch
            {

            }


            // Init runs before ASP.NET applies posted form data, so on a postback the typed values
            // replace these registry values.
            requestsize.Text = m_requestsize.ToString();
            workerthreads.Text = m_workerthreads.ToString();
        }
    }
}
