/*
 * Reports as JSON whether the stock and repository services answer, e.g.
 * {"stock":"online","repository":"offline"}. A fresh WebShop supplies the shared telemetry objects
 * and both probes. The handler opens a context, joins the caller's context from the request header
 * when it can, runs both probes, and returns the sync mark in a response header before releasing
 * the context.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.UI;
using System.Web.UI.WebControls;
using apm;

namespace OnlineShopCS
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]

    public class AJAXHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            WebShop WebShop = new WebShop();

            WebShop.g_application.CreateContext("AJAX Request");

            // A missing header yields null, which FromBase64String rejects. That error, and any
            // bad Base64 or attach failure, is swallowed, so the request goes on in the context
            // just created.
            string TelemetryAsString = context.Request.Headers.Get("x-apm-telemetry-context");
            byte[] Telemetry;
            try
            {
                Telemetry = Convert.FromBase64String(TelemetryAsString);
                WebShop.g_application.AttachContext(Telemetry);
            }
            catch
            {
            }
            
            context.Response.ContentType = "application/json";
            context.Response.Write("{\"stock\":\"");
            if (WebShop.CheckStockService() == true)
                context.Response.Write("online");
            else
                context.Response.Write("offline");
            context.Response.Write("\",\"repository\":\"");
            if (WebShop.CheckRepositoryService() == true)
                context.Response.Write("online");
            else
                context.Response.Write("offline");
            context.Response.Write("\"}");

            byte[] syncmark = null;
            WebShop.g_application.GetSyncMark(ref syncmark);
            context.Response.AddHeader("x-apm-telemetry-syncmark", Convert.ToBase64String(syncmark));
            WebShop.g_application.ReleaseContext();
        }
    
        public bool IsReusable {
            get {
                return false;
            }
        }
    }

}
