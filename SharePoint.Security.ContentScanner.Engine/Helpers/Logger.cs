/*
 * Exposes one shared log4net logger, created under an empty name and configured from the
 * application's XML configuration once, when the class is first used.
 */
using System;
using log4net;
using log4net.Config;

namespace SharePoint.Security.ContentScanner.Engine.Helpers
{
    public static class Logger
    {
        private static ILog log = null;
        static Logger()
        {
            // need to create the logger
            log = log4net.LogManager.GetLogger(String.Empty);
            XmlConfigurator.Configure();
        }
        public static ILog Log
        {
            get
            {
                return log;
            }

        }
    }
}
