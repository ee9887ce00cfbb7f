/*
 * The public entry point: it hands out Screenshot instances for a driver and sets their shared
 * level, while the Screenshot class itself stays internal.
 */
using Common;
using OpenQA.Selenium;

namespace ServiceUtilities
{
    public static class Screenshots
    {
        public static IScreenshot Get(IWebDriver webdriver)
        {
            return new Screenshot(webdriver);
        }

        public static void SetLevel(ScreenshotLevel level)
        {
            Screenshot.SetScreenshotLevel(level);
        }
    }
}
