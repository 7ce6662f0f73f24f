namespace OBRIVIA.Utilities.General
{
    /// <summary>
    /// Log settings, handed on by Config when the settings load.
    /// </summary>
    public static class Util
    {
        public static string LogLevel { get; set; }

        public static bool SentinelEnabled { get; set; }

        public static int SentinelLevel { get; set; }
    }
}
