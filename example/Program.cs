/*
 * Points the library at a SQL Server database named on the command line and creates the settings
 * table if the first read of Config.AppSettings throws InvalidOperationException. It then writes
 * each name=value pair and prints what the library reads back. UseDatabase must run first, because
 * Execute, AddSetting and CreateDatabase all take the connection string from the program's config
 * under the library's connection name. Main returns 2 for bad arguments, 1 for an
 * InvalidOperationException or SqlException, and 0 otherwise.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OBRIVIA;
using OBRIVIA.Utilities.General;
using TextLookup;

namespace Example
{
    /// <summary>
    /// Example.exe "connection string" [name=value ...]: saves each value through Config (or adds the setting),
    /// then prints the settings that Config loads.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Every argument after the connection string must hold an '=', so a lone name is
            // refused before the database is touched.
            if (args.Length == 0 || args.Skip(1).Any(argument => !argument.Contains("=")))
            {
                Console.WriteLine("usage: Example.exe \"<connection string>\" [name=value ...]");
                return 2;
            }
            try
            {
                UseDatabase(args[0]);
                Config.Settings settings;
                try
                {
                    settings = Config.AppSettings;
                }
                catch (InvalidOperationException)
                {
                    CreateDatabase();
                    settings = Config.AppSettings;
                }
                foreach (string argument in args.Skip(1))
                {
                    // The name ends at the first '=', so "a=b=c" gives name "a" and value "b=c",
                    // and "=x" gives an empty name.
                    string name = argument.Substring(0, argument.IndexOf('='));
                    string value = argument.Substring(name.Length + 1);
                    if (settings.Contains(name))
                    {
                        // Known names are changed through the Value setter, which saves to the
                        // database; new names are inserted as rows without an icon or description.
                        settings[name].Value = value;
                    }
                    else
                    {
                        AddSetting(name, value, null, null);
                    }
                }
                // The loaded settings lack rows that AddSetting inserted, so Reload rereads the
                // database before the listing.
                settings.Reload();
                foreach (Config.Setting setting in Config.AppSettings.Values)
                {
                    Console.WriteLine("{0} = {1} (icon: {2}, description: {3})", setting.SettingName, setting.Value, setting.IconName, setting.Description);
                }
                Console.WriteLine("Util: LogLevel = {0}, SentinelEnabled = {1}, SentinelLevel = {2}", Util.LogLevel, Util.SentinelEnabled, Util.SentinelLevel);
                return 0;
            }
            catch (Exception e) when (e is InvalidOperationException || e is SqlException)
            {
                Console.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Registers the connection string under the library's connection name in this program's config.
        /// </summary>
        public static void UseDatabase(string connectionString)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing first lets the new entry replace one that an earlier run saved under the
            // same name.
            config.ConnectionStrings.ConnectionStrings.Remove(StringTable.ConnectionName());
            config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings(StringTable.ConnectionName(), connectionString));
            config.Save(ConfigurationSaveMode.Modified);
            // Save writes only the exe's .config file, and refreshing the section makes the next
            // read of ConfigurationManager.ConnectionStrings take the file again.
            ConfigurationManager.RefreshSection("connectionStrings");
            ConnectionStringSettingsCollection loaded = ConfigurationManager.ConnectionStrings;
            if (loaded[StringTable.ConnectionName()]?.ConnectionString != connectionString)
            {
                // Mono's RefreshSection leaves a section that was read already as it was
                loaded.Remove(StringTable.ConnectionName());
                loaded.Add(new ConnectionStringSettings(StringTable.ConnectionName(), connectionString));
            }
        }

        /// <summary>
        /// Runs the library's Schema.sql, its placeholders filled with the library's names, and adds the caching flag.
        /// </summary>
        public static void CreateDatabase()
        {
            // Schema.sql is a composite format string. {0} gets TableName, {1} gets the second
            // space-separated word of SelectSettingsQuery, and {2} to {5} get the four column
            // names, so any literal brace in the script must be doubled or Format throws.
            string script = string.Format(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")),
                TableName, StringTable.SelectSettingsQuery().Split(' ')[1], StringTable.SettingNameColumn(),
                StringTable.ValueColumn(), StringTable.IconNameColumn(), StringTable.DescriptionColumn());
            // GO is a separator for client tools, not SQL, so the script is cut at each line
            // holding only GO and each piece is run as its own command.
            foreach (string batch in Regex.Split(script, @"^GO\s*$", RegexOptions.Multiline))
            {
                Execute(batch);
            }
            AddSetting(StringTable.DisabledSettingName(), "False", null, null);
        }

        public static string TableName
        {
            // The table is taken as the second space-separated word of the query format, so a
            // doubled space there would give an empty name.
            get { return StringTable.SqlQueryFormat().Split(' ')[1]; }
        }

        public static void AddSetting(string name, string value, string iconName, string description)
        {
            // Only table and column names are spliced into the text, and the values travel as @p0
            // to @p3.
            Execute(string.Format("INSERT INTO {0} ({1}, {2}, {3}, {4}) VALUES (@p0, @p1, @p2, @p3)", TableName,
                StringTable.SettingNameColumn(), StringTable.ValueColumn(), StringTable.IconNameColumn(), StringTable.DescriptionColumn()),
                name, value, iconName, description);
        }

        /// <summary>
        /// Runs sql against the library's database, with values as the parameters @p0, @p1, ...
        /// </summary>
        public static void Execute(string sql, params string[] values)
        {
            // The connection string is looked up on every call, so without UseDatabase the lookup
            // gives null and this line throws NullReferenceException.
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings[StringTable.ConnectionName()].ConnectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // A null value becomes DBNull, because SqlClient treats a parameter whose
                    // value is null as not supplied.
                    command.Parameters.AddWithValue("@p" + i, (object)values[i] ?? DBNull.Value);
                }
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
