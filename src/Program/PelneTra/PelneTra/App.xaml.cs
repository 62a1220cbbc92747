/*
 * Application startup: the assembly attribute makes log4net read its settings from the application
 * configuration. The constructor deletes PelneTra.exe.log in the application folder, so each run
 * writes a fresh log. A failed delete is reported through Tracer and does not stop startup.
 */
using System;
using System.IO;
using System.Windows;
using ReflectionStudio.Core;
using ReflectionStudio.Core.Events;

[assembly: log4net.Config.XmlConfigurator()]

namespace PelneTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            TraceConfiguration();
        }

        private void TraceConfiguration()
        {
            try
            {
                string log4netLog = System.IO.Path.Combine(ReflectionStudio.Core.PathHelper.ApplicationPath, "PelneTra.exe.log");

                if (File.Exists(log4netLog)) File.Delete(log4netLog);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex.StackTrace, ex);
            }

        }
    }
}
