/*
 * Enables CORS for every origin, header and method, and maps routes that include the action name,
 * so a request to api/Auth/Login reaches AuthController.Login.
 */
using System.Web.Http;
using System.Web.Http.Cors;

namespace NorvoRo
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // 允许跨域访问
            var cors = new EnableCorsAttribute("*", "*", "*");
            config.EnableCors(cors);

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
            // Reads log4net settings from the application's XML configuration at the end of
            // Register.
            log4net.Config.XmlConfigurator.Configure();
        }
    }
}
