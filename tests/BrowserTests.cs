/*
 * Drives one headless Chromium that ChromiumFixture starts once for the class and quits when xunit
 * disposes the fixture. The tests check WaitForPageToLoad on a local file and which Screenshots
 * levels upload. Uploads finish after the calls return, so the tests poll the S3 listing for the
 * prefix made of Globals.ServerName and an underscore until enough keys appear. Each test sets its
 * own server name so that prefixes from different tests never overlap.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Common;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using ServiceUtilities;
using Xunit;

namespace ServiceUtilities.Tests
{
    /// <summary>
    /// Debian's headless Chromium under Selenium, started once for the browser tests.
    /// </summary>
    public sealed class ChromiumFixture : IDisposable
    {
        public IWebDriver Driver { get; }

        public ChromiumFixture()
        {
            var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
            options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync");
            Driver = new ChromeDriver(ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver"), options);
        }

        public void Dispose()
        {
            Driver.Quit();
        }
    }

    public class BrowserTests : IClassFixture<ChromiumFixture>
    {
        private readonly IWebDriver driver;

        public BrowserTests(ChromiumFixture chromium)
        {
            driver = chromium.Driver;
        }

        private static string[] ListKeys(string prefix)
        {
            using (var client = AmazonExtensionsTests.NewClient())
            {
                return client.ListObjects(Globals.AmazonUploadConfig.BucketName, prefix).S3Objects.Select(o => o.Key).ToArray();
            }
        }

        /// <summary>
        /// Polls up to 150 times at 100 ms, about 15 seconds, then returns whatever is listed, so a
        /// slow upload fails the test's assertions instead of hanging it.
        /// </summary>
        private static string[] WaitForKeys(string prefix, int count)
        {
            var keys = ListKeys(prefix);
            for (int i = 0; i < 150 && keys.Length < count; i++)
            {
                Thread.Sleep(100);
                keys = ListKeys(prefix);
            }
            return keys;
        }

        [Fact]
        public void WaitForPageToLoadReturnsOnceTheLocalPageIsThere()
        {
            var page = Path.Combine(Path.GetTempPath(), "wait-" + Guid.NewGuid() + ".html");
            File.WriteAllText(page, "<html><body><p id='greeting'>loaded</p></body></html>");
            driver.Navigate().GoToUrl(new Uri(page).AbsoluteUri);
            driver.WaitForPageToLoad(10);
            Assert.Equal("loaded", driver.FindElement(By.Id("greeting")).Text);
            File.Delete(page);
        }

        [Fact]
        public void InfoLevelUploadsInfoAndErrorScreenshotsButNotDebug()
        {
            Globals.ServerName = "shots-info";
            Screenshots.SetLevel(ScreenshotLevel.Info);
            var screenshot = Screenshots.Get(driver);
            screenshot.Debug("detail");
            screenshot.Info("home");
            screenshot.Error("failure");

            // Sorting puts the ERR key before the INF key, so keys[0] is the error screenshot and
            // keys[1] the info one.
            var keys = WaitForKeys("shots-info_", 2).OrderBy(k => k).ToArray();
            Assert.Equal(2, keys.Length);
            // The key is the prefix, a three-letter level tag, the name passed to the call, a
            // 36-character GUID and .jpg.
            Assert.Matches(new Regex("^shots-info_ERR_failure_[0-9a-f-]{36}\\.jpg$"), keys[0]);
            Assert.Matches(new Regex("^shots-info_INF_home_[0-9a-f-]{36}\\.jpg$"), keys[1]);
            byte[] content;
            AmazonExtensionsTests.Download(keys[1], out content);
            // The content starts with the PNG signature bytes although the key ends in .jpg.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, content.Take(4));
        }

        [Fact]
        public void NoneLevelUploadsNothing()
        {
            Globals.ServerName = "shots-none";
            Screenshots.SetLevel(ScreenshotLevel.None);
            Screenshots.Get(driver).Error("quiet");
            // The marker is sent at Error level after the None call, so its arrival shows that the
            // earlier queued upload has also had its turn.
            Screenshots.SetLevel(ScreenshotLevel.Error);
            Screenshots.Get(driver).Error("marker");

            // Uploads run in order on one thread, so once the marker is there the first would be too.
            var keys = WaitForKeys("shots-none_", 1);
            Assert.Single(keys);
            Assert.StartsWith("shots-none_ERR_marker_", keys[0]);
        }
    }
}
