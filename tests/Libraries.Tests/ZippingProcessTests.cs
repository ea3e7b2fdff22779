/*
 * Checks that the log zipping process packs today's log file into a dated zip in the configured
 * folder, and reports that no logs were found when none was written. Each run happens in a new
 * application domain whose configuration file sets the zip folder and an empty zip file name,
 * because the process reads those settings and log4net's setup from its own domain. The flag and
 * the result message cross the domain boundary through SetData and GetData.
 */
using System;
using System.IO;
using Box.GlobalLibrary;
using ICSharpCode.SharpZipLib.Zip;
using log4net.Appender;
using log4net.Layout;
using Xunit;

namespace Libraries.Tests
{
    public class ZippingProcessTests
    {
        /// <summary>
        /// A GUID-named temp folder per test instance, so the zip and its config never collide with
        /// another run.
        /// </summary>
        private readonly string zipFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// Zips in an application domain of its own, whose configuration file holds the zip settings.
        /// </summary>
        private string Zip(bool logToday)
        {
            Directory.CreateDirectory(zipFolder);
            var config = Path.Combine(zipFolder, "app.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"Box_Application_Log_Zip_File_Path\" value=\"" + zipFolder
                + "\"/><add key=\"Box_Application_Log_Zip_File_Name\" value=\"\"/></appSettings></configuration>");
            // ApplicationBase is the test assembly's directory, so the new domain can load the
            // same assemblies as this one.
            var domain = AppDomain.CreateDomain("zip", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(ZippingProcessTests).Assembly.Location), ConfigurationFile = config });
            try
            {
                domain.SetData("logToday", logToday);
                // DoCallBack runs the static ZipLogs inside the new domain, where the config file
                // above applies.
                domain.DoCallBack(ZipLogs);
                return (string)domain.GetData("message");
            }
            finally
            {
                // Unloading in finally releases the domain, and with it the appender's open file,
                // even when the callback throws.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Logs to a file in a new folder; without logToday the appender is never opened and the folder stays empty.
        /// </summary>
        private static void ZipLogs()
        {
            var appender = new FileAppender { File = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Box.log"), Layout = new SimpleLayout() };
            Directory.CreateDirectory(Path.GetDirectoryName(appender.File));
            // Only ActivateOptions opens the appender's file, so without it the log line below
            // never reaches disk.
            if ((bool)AppDomain.CurrentDomain.GetData("logToday"))
            {
                appender.ActivateOptions();
            }

            log4net.Config.BasicConfigurator.Configure(appender);
            Logging.LogInfo("zip me");
            AppDomain.CurrentDomain.SetData("message", ZippingProcess.processLogToZipFile("BoxLogs"));
        }

        [Fact]
        public void TodaysLogsAreZipped()
        {
            var message = Zip(true);

            // Date parts are joined without separators or zero padding; for example, the third
            // month and seventh day give "37" followed by the four-digit year.
            var zipName = "BoxLogs_" + DateTime.Now.Month + DateTime.Now.Day + DateTime.Now.Year + ".zip";
            Assert.Equal(string.Format(ZippingProcessRuntime.ZIP_SUCCESSFULLY_CREATED, zipName, zipFolder), message);
            using (var zip = new ZipFile(Path.Combine(zipFolder, zipName)))
            {
                Assert.NotNull(zip.GetEntry("Box.log"));
            }
        }

        [Fact]
        public void NoLogsOfTodayGiveLogsNotFound()
        {
            Assert.Equal(ZippingProcessRuntime.LOGS_NOT_FOUND, Zip(false));
        }
    }
}
