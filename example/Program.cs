/*
 * Runs one measured page load from the command line: it reads settings, runs the
 * ApiResponseTime.sql script, opens headless Chromium and times navigation plus WaitForPageToLoad.
 * It passes that time to DbUtil.RecordApiMetric and takes an Info screenshot. It then polls the
 * database and the S3 bucket until both show something for Globals.ServerName, prints what it
 * finds and returns an exit code that says whether both appeared.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.S3;
using Common;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using OpenQA.Selenium.Chrome;
using ServiceUtilities;

namespace Example
{
    /// <summary>
    /// Loads one page as a load-test agent does: times the load, records it as a metric, takes a
    /// screenshot at Info and prints the metrics recorded for this server.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no URL it prints a usage line and exits with 1; any arguments after the first
            // are ignored.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe URL");
                return 1;
            }
            BasicConfigurator.Configure(new ConsoleAppender { Layout = new SimpleLayout(), Threshold = Level.Info });
            // This is set before anything is recorded, because the metric query below filters on
            // this name and the screenshot listing uses it as a key prefix.
            Globals.ServerName = SettingsHelper.GetString("ServerName", Environment.MachineName);
            Screenshots.SetLevel(SettingsHelper.GetEnum("ScreenshotLevel", ScreenshotLevel.Info));
            int timeout = SettingsHelper.GetInt32("PageLoadTimeoutSeconds", 30);
            // The script path is taken relative to the executable's folder, so the .sql file has
            // to sit beside the program.
            DbUtil.ExecuteScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApiResponseTime.sql")));

            var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
            options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync");
            var driver = new ChromeDriver(ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver"), options);
            try
            {
                // The stopwatch covers both navigation and the wait, so the recorded milliseconds
                // can include up to timeout seconds of waiting.
                var watch = Stopwatch.StartNew();
                driver.Navigate().GoToUrl(args[0]);
                driver.WaitForPageToLoad(timeout);
                DbUtil.RecordApiMetric(args[0], watch.ElapsedMilliseconds);
                Screenshots.Get(driver).Info("loaded");

                // Both the metric and the screenshot are written on background threads.
                var metrics = new List<KeyValuePair<string, long>>();
                string[] screenshots = new string[0];
                // There are at most 100 rounds of 100 ms, about ten seconds plus query time.
                // Polling stops early once both lists are non-empty, and each round replaces the
                // previous results.
                for (int i = 0; i < 100 && (metrics.Count == 0 || screenshots.Length == 0); i++)
                {
                    Thread.Sleep(100);
                    metrics = DbUtil.GetFromDb("SELECT Api, ResponseTime FROM ApiResponseTime WHERE Hostname = @Hostname",
                        r => new KeyValuePair<string, long>(r.GetString(0), r.GetInt64(1)),
                        new[] { new SqlParameter("@Hostname", Globals.ServerName) });
                    screenshots = listScreenshots();
                }
                foreach (var metric in metrics)
                {
                    Console.WriteLine("{0}\t{1} ms\t{2}", Globals.ServerName, metric.Value, metric.Key);
                }
                Console.WriteLine("screenshots: " + screenshots.Join(", "));
                // The exit code is 0 only when at least one metric row and one screenshot key were
                // found, and 1 otherwise, including on timeout.
                return metrics.Count > 0 && screenshots.Length > 0 ? 0 : 1;
            }
            finally
            {
                // Quit runs in finally so that Chromium and chromedriver end even when loading,
                // the database or S3 throws.
                driver.Quit();
            }
        }

        private static string[] listScreenshots()
        {
            var config = Globals.AmazonUploadConfig;
            using (var client = new AmazonS3Client(config.AccessKeyId, config.SecretAccessKeyId, config.RegionEndpoint))
            {
                // This matches keys beginning with the server name and an underscore, e.g.
                // "agent1_" for server agent1.
                return client.ListObjects(config.BucketName, Globals.ServerName + "_").S3Objects.Select(o => o.Key).ToArray();
            }
        }
    }
}
