/*
 * Starts Web API when the application begins and adds a fallback for resolving Newtonsoft.Json.
 * The resolve handler is attached before GlobalConfiguration.Configure, so it is already in place
 * when the configuration code runs.
 */
using System;
using System.Web.Http;
using log4net;
using log4net.Config;
using log4net.Repository;
using Newtonsoft.Json;

namespace NorvoRo
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            // 注册程序集解析事件
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            GlobalConfiguration.Configure(WebApiConfig.Register);
        }

        /// <summary>
        /// For Newtonsoft.Json only, returns a copy already loaded in the domain, whatever version
        /// was asked for, or else loads the DLL from the bin folder. For any other name, or when
        /// both attempts fail, it returns null and the normal load failure proceeds.
        /// </summary>
        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // 尝试从 bin 目录加载 Newtonsoft.Json
            var assemblyName = new System.Reflection.AssemblyName(args.Name);
            if (assemblyName.Name.Equals("Newtonsoft.Json", StringComparison.OrdinalIgnoreCase))
            {
                // 先检查当前应用程序域中是否已加载
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name.Equals("Newtonsoft.Json", StringComparison.OrdinalIgnoreCase))
                    {
                        return asm;
                    }
                }
                // 尝试从 bin 目录加载
                try
                {
                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    // For an ASP.NET site, BaseDirectory is the site root, which is why "bin" is
                    // appended.
                    string assemblyPath = System.IO.Path.Combine(baseDirectory, "bin", "Newtonsoft.Json.dll");
                    if (System.IO.File.Exists(assemblyPath))
                    {
                        return System.Reflection.Assembly.LoadFrom(assemblyPath);
                    }
                }
                catch { }
            }
            return null;
        }
    }
}
