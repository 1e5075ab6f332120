// Replacement for Mivavia.Logging: one Manager a process, writing each line that its channel's level
// lets through to the console. A channel without a level of its own follows "default".
using System;
using System.Collections.Concurrent;

namespace Mivavia.Logging
{
    public enum LoggingLevel : ushort
    {
        Error = 2,
        Warning = 3,
        Info = 4,
        Debug1 = 5,
        Debug2 = 6,
        Debug3 = 7
    }

    /// <summary>
    /// The last argument of each writing method is the callers' flag, which the replacement
    /// does not need: every line is written alike.
    /// </summary>
    public class Manager
    {
        public const string channelDefault = "default";

        public static Manager Instance { get; } = new Manager();

        private readonly ConcurrentDictionary<string, LoggingLevel> levels = new ConcurrentDictionary<string, LoggingLevel>();

        private Manager()
        {
            levels[channelDefault] = LoggingLevel.Info;
        }

        public void SetLogLevel(string channel, LoggingLevel level)
        {
            levels[channel] = level;
        }

        public void Error(string channel, string message, bool flag = true) => Write(LoggingLevel.Error, channel, message);
        public void Warning(string channel, string message, bool flag = true) => Write(LoggingLevel.Warning, channel, message);
        public void Info(string channel, string message, bool flag = true) => Write(LoggingLevel.Info, channel, message);
        public void Debug1(string channel, string message, bool flag = true) => Write(LoggingLevel.Debug1, channel, message);
        public void Debug2(string channel, string message, bool flag = true) => Write(LoggingLevel.Debug2, channel, message);
        public void Debug3(string channel, string message, bool flag = true) => Write(LoggingLevel.Debug3, channel, message);

        private void Write(LoggingLevel level, string channel, string message)
        {
            if (!levels.TryGetValue(channel, out LoggingLevel limit))
            {
                limit = levels[channelDefault];
            }
            if (level <= limit)
            {
                Console.WriteLine($"[{level}] {channel}: {message}");
            }
        }
    }
}
