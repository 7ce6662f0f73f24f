/*
 * Loads named settings from a SQL Server table into a keyed collection and keeps that collection
 * in the process-wide MemoryCache. Reading Config.AppSettings returns the cached collection, or
 * builds a new one whose constructor queries the database and then caches it unless the loaded
 * disabled setting is true. Each Setting writes back to the database whenever its Value is
 * assigned, while loading fills the backing field directly so that reading rows never triggers
 * writes. Reload only evicts the cache entry, so the next AppSettings read builds a fresh
 * collection. Loading also copies the log level and sentinel settings into static fields on Util.
 */
using System;
using System.Collections.Generic;
using OBRIVIA.Utilities.General;
using System.Linq;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;
using System.Runtime.Caching;
using Microsoft.VisualBasic.CompilerServices;
using TextLookup;

namespace OBRIVIA
{
    public class Config
    {

        public Config()
        {

        }

        /// <summary>
        /// When the disabled setting is true nothing is cached, so every read of this property
        /// constructs a new Settings and queries the database again.
        /// </summary>
        public static Settings AppSettings
        {
            get
            {
                Settings settings;
                if (MemoryCache.Default.Get(StringTable.CacheKey()) == null)
                {
                    settings = new Settings();
                    // The stored text must convert with Conversions.ToBoolean, such as True, False
                    // or a number; any other text throws here.
                    if (!Conversions.ToBoolean(settings[StringTable.DisabledSettingName()].Value))
                    {
                        CacheItemPolicy policy = new CacheItemPolicy();
                        // The expiration is sliding, so the entry is dropped after two hours
                        // without a read, and each read restarts those two hours.
                        policy.SlidingExpiration = new TimeSpan(2, 0, 0); // Keep in cache for this amount of time
                        policy.Priority = CacheItemPriority.NotRemovable; // Items stored in cache are considered priority and Not removed when cleanup occurs
                        // MemoryCache.Add leaves an entry that already exists under this key in
                        // place.
                        MemoryCache.Default.Add(StringTable.CacheKey(), settings, policy);
                    }
                }
                else
                {
                    settings = (Settings)MemoryCache.Default.Get(StringTable.CacheKey());
                }
                return settings;
            }
        }

        [Serializable]
        public class Setting
        {
            public string SettingName;
            /// <summary>
            /// Internal so that loading can set the value without going through the Value setter,
            /// which would write every row straight back to the database.
            /// </summary>
            internal string storedValue;
            public string Value
            {
                get
                {
                    return storedValue;
                }

                set
                {
                    // The in-memory value changes before the update runs, so if the update throws,
                    // this object still holds the new value.
                    this.storedValue = value;
                    this.UpdateSettingInDB(this.SettingName, value);
                }
            }

            public string IconName;
            public string Description;

            public Setting()
            {

            }

            private static string EscapeSqlLiteral(string sText)
            {
                // Doubles single quotes so the text can sit inside a quoted SQL literal, for
                // example O'Brien becomes O''Brien; null passes through unchanged.
                return sText == null ? null : sText.Replace("'", "''");
            }

            private void UpdateSettingInDB(string sSettingName, string sValue)
            {
                // The escaped value is the first format argument and the escaped setting name is
                // the second.
                SqlCommand cmd = new SqlCommand(string.Format(StringTable.SqlQueryFormat(), EscapeSqlLiteral(sValue), EscapeSqlLiteral(sSettingName)));
                string sConnect = ConfigurationManager.ConnectionStrings[StringTable.ConnectionName()].ConnectionString;
                SqlConnection connectionTelnovik = new SqlConnection(sConnect);

                SqlDataAdapter da = new SqlDataAdapter();
                cmd.CommandType = CommandType.Text;
                cmd.Connection = connectionTelnovik;
                try
                {
                    connectionTelnovik.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    // Any failure to open the connection or run the update reaches the caller as
                    // InvalidOperationException, with the original exception kept as its inner
                    // exception.
                    throw new InvalidOperationException(StringTable.ErrorMessage(), ex);
                }
                finally
                {
                    // Runs on success and on failure, so the connection is always closed and
                    // disposed.
                    connectionTelnovik.Close();
                    da.Dispose();
                    connectionTelnovik.Dispose();
                }
            }
        }

        [Serializable]
        public class Settings : ClassCollection<Setting>
        {

            /// <summary>
            /// Force reloads from DB
            /// </summary>
            public void Reload()
            {
                // Only the cache entry is removed and this instance keeps its current values; the
                // next AppSettings read is what reloads from the database.
                if (MemoryCache.Default.Contains(StringTable.CacheKey()))
                {
                    MemoryCache.Default.Remove(StringTable.CacheKey());
                }
            }

            public Settings()
            {
                // The database is queried inside the constructor, so creating a Settings can throw
                // InvalidOperationException.
                LoadSettingsFromDB();
            }

            /// <summary>
            /// Stores the setting under its SettingName key. Any exception from the keyed Add is
            /// swallowed and reported as false, so during loading a row the base rejects is
            /// silently skipped.
            /// </summary>
            public bool Add(Setting Setting)
            {
                bool functionReturnValue = false;
                try
                {
                    this.Add(Setting.SettingName, Setting);
                    functionReturnValue = true;
                    return functionReturnValue;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    functionReturnValue = false;
                    ProjectData.ClearProjectError();
                }

                return functionReturnValue;
            }

            /// <summary>
            /// Removes by SettingName and returns the base result; an exception is reported as
            /// false.
            /// </summary>
            public bool Remove(Setting Setting)
            {
                bool functionReturnValue = false;
                try
                {
                    functionReturnValue = this.Remove(Setting.SettingName);
                    return functionReturnValue;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    functionReturnValue = false;
                    ProjectData.ClearProjectError();
                }

                return functionReturnValue;
            }

            /// <summary>
            /// Matches against the key names only and answers false if the lookup throws.
            /// </summary>
            public bool Contains(string SettingName)
            {
                bool bReturnValue = false;
                try
                {
                    bReturnValue = this.Keys.Contains(SettingName);
                    return bReturnValue;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    bReturnValue = false;
                    ProjectData.ClearProjectError();
                }

                return bReturnValue;
            }

            private void LoadSettingsFromDB()
            {
                BaseCollection colConfig = new BaseCollection();

                try
                {

                    var dtConfig = GetSettingsFromDB();
                    foreach (var rowSetting in dtConfig.Rows.OfType<System.Data.DataRow>())
                    {
                        var newSetting = new Setting();
                        // ToString turns a DBNull column into an empty string, so null database
                        // values arrive here as empty strings.
                        newSetting.SettingName = rowSetting[StringTable.SettingNameColumn()].ToString();
                        newSetting.storedValue = rowSetting[StringTable.ValueColumn()].ToString();
                        newSetting.IconName = rowSetting[StringTable.IconNameColumn()].ToString();
                        newSetting.Description = rowSetting[StringTable.DescriptionColumn()].ToString();
                        this.Add(newSetting);
                    }
                    
                    // These run after every row has been added. A setting that is absent leaves
                    // the matching Util field at whatever value it had before.
                    if (this.ContainsKey(StringTable.LogLevelSettingName()))
                    {
                        Utilities.General.Util.LogLevel = this[StringTable.LogLevelSettingName()].Value;
                    }

                    if (this.ContainsKey(StringTable.SentinelEnabledSettingName()))
                    {
                        // A value that does not convert throws here, and the catch below wraps it,
                        // even though every row has already been added to the collection.
                        Utilities.General.Util.SentinelEnabled = Conversions.ToBoolean(this[StringTable.SentinelEnabledSettingName()].Value);
                    }

                    if (this.ContainsKey(StringTable.SentinelLevelSettingName()))
                    {
                        Utilities.General.Util.SentinelLevel = Conversions.ToInteger(this[StringTable.SentinelLevelSettingName()].Value);
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    throw new InvalidOperationException(StringTable.LoadErrorMessage(), ex);
                }
            }

            /// <summary>
            /// Fills a DataTable with the rows from the select query. Errors are rethrown
            /// unchanged, and LoadSettingsFromDB wraps them in InvalidOperationException.
            /// </summary>
            private DataTable GetSettingsFromDB()
            {
                SqlCommand cmd = new SqlCommand(StringTable.SelectSettingsQuery());
                DataTable dtReturn = new DataTable();

                string sConnect = ConfigurationManager.ConnectionStrings[StringTable.ConnectionName()].ConnectionString;
                SqlConnection connectionTelnovik = new SqlConnection(sConnect);

                SqlDataAdapter da = new SqlDataAdapter();
                cmd.CommandType = CommandType.Text;
                cmd.Connection = connectionTelnovik;
                try
                {
                    connectionTelnovik.Open();
                    da.SelectCommand = cmd;
                    da.Fill(dtReturn);
                    // The finally block still runs after this return, closing the connection that
                    // Open left open for Fill.
                    return dtReturn;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    throw;
                }
                finally
                {
                    connectionTelnovik.Close();
                    da.Dispose();
                    connectionTelnovik.Dispose();
                }
            }


        }
    }
}
