/*
 * Reads keys from the test project's app.config through SettingsHelper. Present values parse to
 * their type, while absent or unparsable values give the default passed in. A missing connection
 * string is null unless the second argument requires it to exist, in which case it throws.
 */
using System.Configuration;
using Common;
using ServiceUtilities;
using Xunit;

namespace ServiceUtilities.Tests
{
    public class SettingsHelperTests
    {
        [Fact]
        public void ReadsEachKindOfSettingFromAppConfig()
        {
            Assert.True(SettingsHelper.GetBoolean("BoolYes", false));
            Assert.Equal(ScreenshotLevel.Error, SettingsHelper.GetEnum("Level", ScreenshotLevel.None));
            Assert.Equal("hello", SettingsHelper.GetString("Text", null));
            Assert.Equal(42, SettingsHelper.GetInt32("Int", 0));
            // 3000000000 is outside the Int32 range, so this value is only readable through
            // GetInt64.
            Assert.Equal(3000000000L, SettingsHelper.GetInt64("Long", 0));
            Assert.StartsWith("Data Source=127.0.0.1", SettingsHelper.GetConnectionString("main"));
        }

        [Fact]
        public void AbsentOrUnparsableValuesGiveTheDefault()
        {
            Assert.False(SettingsHelper.GetBoolean("BoolNo", true));
            Assert.True(SettingsHelper.GetBoolean("Absent", true));
            Assert.Equal(ScreenshotLevel.Info, SettingsHelper.GetEnum("LevelBad", ScreenshotLevel.Info));
            Assert.Equal(ScreenshotLevel.Info, SettingsHelper.GetEnum("Absent", ScreenshotLevel.Info));
            Assert.Equal("fallback", SettingsHelper.GetString("Absent", "fallback"));
            // A value that GetInt32 cannot parse gives the default 7 rather than an exception.
            Assert.Equal(7, SettingsHelper.GetInt32("IntTooBig", 7));
            Assert.Equal(7, SettingsHelper.GetInt32("Absent", 7));
            Assert.Equal(7L, SettingsHelper.GetInt64("LongBad", 7));
        }

        [Fact]
        public void MissingConnectionStringIsNullUnlessItMustExist()
        {
            Assert.Null(SettingsHelper.GetConnectionString("absent"));
            // Passing true turns a missing connection string into ConfigurationErrorsException
            // instead of null.
            Assert.Throws<ConfigurationErrorsException>(() => SettingsHelper.GetConnectionString("absent", true));
        }
    }
}
