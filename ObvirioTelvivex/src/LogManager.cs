using System;
using System.Diagnostics;
using System.IO;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex
{
    /// <summary>
    /// Every logger is a child of one root, which writes to the log file named by
    /// AppRegistrySettings.LogFile (default "ProperSync") and is silent until a level is set.
    /// </summary>
    public static class LogManager
    {
        private static readonly Logger root = CreateRoot();

        private static Logger CreateRoot()
        {
            var logger = new Logger("ProperSync");
            try
            {
                var file = new RegistryAccess().Load(new AppRegistrySettings()).LogFile;
                logger.AddFileTrace("ProperSync", string.IsNullOrEmpty(file) ? "ProperSync" : Path.GetFileNameWithoutExtension(file));
            }
            catch (Exception)
            {
                // Without settings or a writable file the add-in runs without a log file.
            }
            return logger;
        }

        public static ILogger Create(Type type)
        {
            return new Logger(root, type.Name);
        }

        public static SourceLevels ThresholdLevel
        {
            get { return root.Level; }
            set { root.Level = value; }
        }
    }
}
