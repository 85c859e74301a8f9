/*
 * Wires the Web API route into the global configuration once, when the ASP.NET application starts.
 */
using System.Web;
using System.Web.Http;

namespace Velvebex.P2pServer.WebApp
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
