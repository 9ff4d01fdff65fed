/*
 * Runs the one-time start-up of the back-end system on the first data request, choosing its
 * application path. It then sets up log4net logging, reads the business assembly list and creates
 * the file-system cleanup object.
 */
using Milerel.DataServices.Common.Helpers;
using Milerel.DataServices.Core.Utils;
using NLog;
using System;
using System.Configuration;
using System.Web;


namespace Milerel.DataServices.Core
{
    public class MilerelInitializer
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static FileSystemCleanup fsCleanup;

        public static void Initialize()
        {
            // The external flag makes later calls return at once. A failure in the call below is
            // logged and rethrown before any remaining step runs.
            if (!TIMSS.MilerelInitializer.SystemWasInitialized)
            {
                string appPath = ConfigurationManager.AppSettings.Get("AppPath");
                // An empty AppPath setting, or the exact case-sensitive value "WEB", falls back to
                // the application's physical root directory.
                if (string.IsNullOrEmpty(appPath) || string.Compare(appPath, "WEB") == 0)
                {
                    appPath = HttpRuntime.AppDomainAppPath;
                }
                try
                {
                    _logger.Info("Milerel Initializing path: " + appPath);
                    _logger.Info("Milerel Initializing ... started");
                    TIMSS.MilerelInitializer.Initialize(appPath, new TIMSS.Client.Implementation.Security.Authentication.ImmediateSeatInformationProvider());
                    _logger.Info("Milerel Initialized...DONE");
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex.Message, ex);
                    throw;
                }

                Milerel.DataServices.Common.Helpers.Utils.Logger = log4net.LogManager.GetLogger("Milerel.DataServices");
                log4net.Config.BasicConfigurator.Configure();

                _logger.Info("Loading business assemblies...started");
                object bizAssemblies = ReflectionHelper.BusinessAssemblyList;
                _logger.Info("Loading business assemblies...DONE");


                _logger.Info("FileSystemCleanup...initializing");
                // The static field keeps this instance reachable for the life of the app domain.
                fsCleanup = new FileSystemCleanup();
                _logger.Info("FileSystemCleanup...DONE");

            }
        }
    }
}
