using System;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Caching;
using Example;
using OBRIVIA.Utilities.General;
using SqlServer;
using TextLookup;
using Xunit;

namespace OBRIVIA.Tests
{
    /// <summary>
    /// The SQL Server stand-in on a free port, with a database made as the example makes it.
    /// </summary>
    public sealed class DatabaseFixture : IDisposable
    {
        private readonly string file = Path.GetTempFileName();
        private readonly Server server;

        public DatabaseFixture()
        {
            // Port 0 lets the system pick a free port, which the connection string then names.
            server = new Server(0, file);
            server.Start();
            Program.UseDatabase("Server=127.0.0.1," + server.Port + ";User ID=sa;Password=sa");
            Program.CreateDatabase();
            Program.AddSetting("Theme", "Dark", "palette", "Colours of the app");
            Program.AddSetting("Greeting", "Hello", null, null);
            Program.AddSetting("Mode", "Day", null, null);
            Program.AddSetting(StringTable.LogLevelSettingName(), "Debug", null, null);
            Program.AddSetting(StringTable.SentinelEnabledSettingName(), "True", null, null);
            Program.AddSetting(StringTable.SentinelLevelSettingName(), "3", null, null);
        }

        public void Dispose()
        {
            server.Dispose();
            File.Delete(file);
        }
    }

    public class ConfigTests : IClassFixture<DatabaseFixture>
    {
        private static Config.Settings LoadAfresh()
        {
            // Removing the cached entry makes the next read of Config.AppSettings load from the
            // database.
            MemoryCache.Default.Remove(StringTable.CacheKey());
            return Config.AppSettings;
        }

        // changes the database through the library's own save, leaving any cached settings as they are
        private static void SetInDatabase(string name, string value)
        {
            // Only the name is set before Value is assigned, so the save is keyed by that name
            // alone.
            new Config.Setting { SettingName = name }.Value = value;
        }

        [Fact]
        public void AppSettingsLoadsEachRow()
        {
            Config.Settings settings = LoadAfresh();

            Config.Setting theme = settings["Theme"];
            Assert.Equal(new[] { "Theme", "Dark", "palette", "Colours of the app" }, new[] { theme.SettingName, theme.Value, theme.IconName, theme.Description });
            // Seven is the six rows the fixture adds plus the caching flag that CreateDatabase
            // inserts.
            Assert.Equal(7, settings.Count);
        }

        [Fact]
        public void AppSettingsIsCachedUnlessTheCachingFlagIsTrue()
        {
            Config.Settings settings = LoadAfresh();
            Assert.Same(settings, Config.AppSettings);
            Assert.Same(settings, MemoryCache.Default.Get(StringTable.CacheKey()));

            SetInDatabase(StringTable.DisabledSettingName(), "True");
            try
            {
                // With the flag True, each read builds new settings, so two reads are different
                // objects.
                Assert.NotSame(LoadAfresh(), Config.AppSettings);
            }
            finally
            {
                SetInDatabase(StringTable.DisabledSettingName(), "False");
            }
        }

        [Fact]
        public void SettingAValueSavesItToTheDatabase()
        {
            Config.Settings settings = LoadAfresh();

            settings["Greeting"].Value = "it's me";

            Assert.Equal("it's me", settings["Greeting"].Value);
            Assert.Equal("it's me", LoadAfresh()["Greeting"].Value);
        }

        [Fact]
        public void ReloadReadsTheDatabaseAgain()
        {
            Config.Settings settings = LoadAfresh();
            SetInDatabase("Mode", "Night");
            // The settings cached by LoadAfresh still hold Day until Reload.
            Assert.Equal("Day", Config.AppSettings["Mode"].Value);

            settings.Reload();

            Assert.Equal("Night", Config.AppSettings["Mode"].Value);
        }

        [Fact]
        public void AddRemoveAndContainsGoByName()
        {
            Config.Settings settings = LoadAfresh();
            Config.Setting added = new Config.Setting { SettingName = "Added" };

            // A second setting named Theme is refused because the collection goes by name.
            Assert.False(settings.Add(new Config.Setting { SettingName = "Theme" }));
            Assert.True(settings.Add(added));
            Assert.True(settings.Contains("Added"));
            Assert.Same(added, settings["Added"]);
            Assert.True(settings.Remove(added));
            Assert.False(settings.Contains("Added"));
            Assert.False(settings.Remove(added));
        }

        [Fact]
        public void LoadHandsTheLogSettingsToUtil()
        {
            // Util is cleared first, so the assertions can only pass on values set by this load.
            Util.LogLevel = null;
            Util.SentinelEnabled = false;
            Util.SentinelLevel = 0;

            LoadAfresh();

            Assert.Equal("Debug", Util.LogLevel);
            Assert.True(Util.SentinelEnabled);
            Assert.Equal(3, Util.SentinelLevel);
        }

        [Fact]
        public void LoadAndSaveThrowWhenTheDatabaseFails()
        {
            Config.Settings settings = LoadAfresh();
            Program.Execute("ALTER TABLE " + Program.TableName + " RENAME TO moved");
            try
            {
                InvalidOperationException loadError = Assert.Throws<InvalidOperationException>(() => LoadAfresh());
                Assert.IsType<SqlException>(loadError.InnerException);
                Assert.Throws<InvalidOperationException>(() => settings["Theme"].Value = "Light");
            }
            finally
            {
                Program.Execute("ALTER TABLE moved RENAME TO " + Program.TableName);
            }
        }
    }
}
