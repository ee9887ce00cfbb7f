/*
 * Takes Selenium screenshots through WebDriverExtensions.TakeScreenShot, filtered by one static
 * level that all instances share. Info, Debug and Error each add their own prefix to the
 * description and skip the capture when the shared level is above theirs.
 */
using Common;
using OpenQA.Selenium;

namespace ServiceUtilities
{
    internal class Screenshot : IScreenshot
    {
        private readonly IWebDriver webdriver;
        /// <summary>
        /// Static and unsynchronised, so SetScreenshotLevel changes every instance at once; which
        /// methods fire depends on how ScreenshotLevel's values are ordered.
        /// </summary>
        private static ScreenshotLevel screenshotLevel = ScreenshotLevel.None;

        internal static void SetScreenshotLevel(ScreenshotLevel level)
        {
            screenshotLevel = level;
        }

        public Screenshot(IWebDriver webdriver)
        {
            this.webdriver = webdriver;
        }

        public void Info(string screenshotDescription)
        {
            if (screenshotLevel > ScreenshotLevel.Info)
            {
                return;
            }
            webdriver.TakeScreenShot("INF_" + screenshotDescription);
        }

        public void Debug(string screenshotDescription)
        {
            if (screenshotLevel > ScreenshotLevel.Debug)
            {
                return;
            }
            webdriver.TakeScreenShot("DBG_" + screenshotDescription);
        }

        public void Error(string screenshotDescription)
        {
            if (screenshotLevel > ScreenshotLevel.Error)
            {
                return;
            }
            webdriver.TakeScreenShot("ERR_" + screenshotDescription);
        }
    }
}
