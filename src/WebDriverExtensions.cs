/*
 * Captures screenshots from Selenium drivers and waits for pages to finish loading. TakeScreenShot
 * captures on the caller's thread and queues the image with a generated file name. A background
 * SimpleProducerConsumer then uploads each image as JPEG bytes to S3 using
 * Globals.AmazonUploadConfig. Capture and upload failures are both logged rather than thrown.
 * WaitForPageToLoad polls document.readyState until it reports "complete" or the wait times out.
 */
using System;
using System.Threading;
using log4net;
using OpenQA.Selenium;
using OpenQA.Selenium.Support.UI;

namespace ServiceUtilities
{
    public static class WebDriverExtensions
    {
        private static readonly ILog log = LogManager.GetLogger("WebDriverExtensions");
        /// <summary>
        /// One static uploader thread sends screenshots one at a time, in the order they were
        /// captured.
        /// </summary>
        private static readonly SimpleProducerConsumer<ScreenshotDetails> uploader = new SimpleProducerConsumer<ScreenshotDetails>(uploadScreenShot);

        private class ScreenshotDetails
        {
            public string Filename { get; set; }
            public OpenQA.Selenium.Screenshot ScreenShot { get; set; }
        }

        /// <summary>
        /// Catches every exception, because one escaping the consumer action would end the uploader
        /// thread for all later screenshots.
        /// </summary>
        private static void uploadScreenShot(ScreenshotDetails details)
        {
            try
            {
                details.ScreenShot.AsByteArray.UploadImageAsByteArray(details.Filename, Globals.AmazonUploadConfig);
            }
            catch (Exception e)
            {
                log.Error("Screenshot upload failed",e);
            }
        }

        internal static void TakeScreenShot(this IWebDriver webDriver, string description)
        {
            try
            {
                // For example, ServerName "web1" and description "ERR_login" give
                // "web1_ERR_login_<guid>.jpg"; the Guid keeps repeated descriptions from
                // overwriting each other's S3 keys.
                string filename = Globals.ServerName + "_" + description + "_" + Guid.NewGuid() + ".jpg";
                // Drivers that don't implement ITakesScreenshot make this cast throw, and the
                // catch below logs it.
                var screenshot = ((ITakesScreenshot) webDriver).GetScreenshot();

                uploader.Enqueue(new ScreenshotDetails
                {
                    Filename = filename,
                    ScreenShot = screenshot

                });
            }
            catch (Exception e)
            {
                log.Error("Screenshot failed",e);
            }
        }

        public static void WaitForPageToLoad(this IWebDriver driver, int seconds)
        {
            var wait = new WebDriverWait(driver, new TimeSpan(0, 0, seconds));
            var javascript = driver as IJavaScriptExecutor;
            if (javascript == null)
            {
                throw new ArgumentException("Driver must support javascript execution", "driver");
            }

            // Each poll sleeps one second before checking, so the wait always lasts at least a
            // second. Until throws WebDriverTimeoutException when readyState is not "complete"
            // within the given seconds.
            wait.Until(d =>
                {
                    Thread.Sleep(1000);
                    string readyState =
                        javascript.
                            ExecuteScript(
                                "if (document.readyState) return document.readyState;").ToString();
                    return readyState.ToLower() == "complete";
                });
        }
    }
}
