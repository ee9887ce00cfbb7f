/*
 * Defines a contract for taking a screenshot with a description at one of three severity levels.
 */
namespace ServiceUtilities
{
    public interface IScreenshot
    {
        void Info(string screenshotDescription);
        void Debug(string screenshotDescription);
        void Error(string screenshotDescription);
    }
}
