/*
 * Command-line entry point that sets up logging, then registers or unregisters the AirMount
 * components through Registrar, chosen by the first argument. SetupLogger runs first so that the
 * argument checks can already log. An optional second argument of "cleanup" makes
 * Registrar.Cleanup run before the chosen verb, and a missing or unknown verb is logged and ends
 * the process with nothing done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NLog.Config;

namespace AMRegistrar
{
    class Program
    {
        static Logger logger = NLog.LogManager.GetLogger("AMRegistrar");

        /// <summary>
        /// REGISTER and UNREGISTER are compile-time constants, so the list holds both verbs even
        /// though it is declared above them.
        /// </summary>
        static List<string> acceptedArgs = new List<string>() { REGISTER, UNREGISTER };
        const string REGISTER = "register";
        const string UNREGISTER = "unregister";

        static void Main(string[] args)
        {
            SetupLogger();

            if (args == null || args.Length == 0)
            {
                logger.Error("Will exit due to invalid argument");
                return;
            }

            string arg = args.First();
            // The verb check ignores case, as the dispatch below does.
            if (!acceptedArgs.Contains(arg, StringComparer.OrdinalIgnoreCase))
            {
                logger.Error("Will exit due to unsupported argument ({0})", arg);
                return;
            }

            Registrar registrar = new Registrar();

            // Cleanup runs before the verb, so "register cleanup" removes old DLL directories
            // first and then registers. A second argument other than "cleanup" (in any case) only
            // logs the info line.
            if (args.Count() > 1)
            {
                logger.Info("Probably will perform cleanup");
                if (args[1].Equals("cleanup", StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info("Will perform cleanup");
                    registrar.Cleanup();
                }
            }

            if (arg.Equals(REGISTER, StringComparison.OrdinalIgnoreCase))
            {
                registrar.Register();
                return;
            }
            if (arg.Equals(UNREGISTER, StringComparison.OrdinalIgnoreCase))
            {
                registrar.Unregister();
                return;
            }
        }

        static void SetupLogger()
        {
            LoggingConfiguration config = new LoggingConfiguration();

            ColoredConsoleTarget consoleTarget = new ColoredConsoleTarget();
            // The escaped dashes, T and colons give a fixed timestamp form, followed by level,
            // logger name, message and the full text of any exception.
            consoleTarget.Layout = new SimpleLayout(@"${date:format=yyyy\\-MM\\-dd\\THH\:mm\:ss.fff} [${level}] [${logger}] ${message} ${exception:format=tostring}");
            // With detection off, the target does not check whether a console is present before
            // writing.
            consoleTarget.DetectConsoleAvailable = false;
            // The Grow overflow action never drops messages when the 5000-entry queue is full.
            var asyncConsoleTarget = new AsyncTargetWrapper(consoleTarget, 5000, AsyncTargetWrapperOverflowAction.Grow);
            config.AddTarget("console", asyncConsoleTarget);

            // Logs go under the user's ApplicationData folder. Past 1 MB the log is archived as
            // AirMount.{#}.log, numbered by date and sequence, and at most 7 archives are kept.
            // The file is reopened for each write, with ConcurrentWrites enabled.
            FileTarget fileTarget = new FileTarget("logfile"){
                FileName = @"${specialfolder:folder=ApplicationData}/AirMount/logs/AirMount.log",
                Layout = new SimpleLayout(@"${date:format=yyyy\\-MM\\-dd\\THH\:mm\:ss.fff} [${level}] [${logger}] ${message} ${exception:format=tostring}"),
                ArchiveFileName = @"${specialfolder:folder=ApplicationData}/AirMount/logs/AirMount.{#}.log",
                ArchiveAboveSize = 1048576, // 1 MB
                ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
                MaxArchiveFiles = 7,
                ConcurrentWrites = true,
                KeepFileOpen = false,
            };

            var asyncFileTarget = new AsyncTargetWrapper(fileTarget, 5000, AsyncTargetWrapperOverflowAction.Grow);
            config.AddTarget("logfile", asyncFileTarget);

            // Only messages of level Info and above reach the file and the console, so any Debug
            // or Trace calls are dropped.
            LoggingRule rule = new LoggingRule("*", LogLevel.Info, asyncFileTarget);
            config.LoggingRules.Add(rule);
            LoggingRule consoleRule = new LoggingRule("*", LogLevel.Info, asyncConsoleTarget);
            config.LoggingRules.Add(consoleRule);

            // Assigning the configuration at the end puts both targets and both rules into effect
            // together.
            LogManager.Configuration = config;
        }
    }
}
