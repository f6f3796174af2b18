/*
 * Points AppData at a fresh temporary folder through XDG_CONFIG_HOME, leaves a stale test.log in
 * the log folder, and checks that creating a FileLogger removes it and that each log call then
 * writes one line, with warnings and errors prefixed.
 */
using System;
using System.IO;
using Xunit;

namespace ProcessCommunication.Tests
{
    public class FileLoggerTests
    {
        [Fact]
        public void ReplacesThePreviousLogAndWritesPrefixedLines()
        {
            // Mono takes AppData from XDG_CONFIG_HOME; the game creates LocalLow/ValvoLio/Outcore beside it
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string log = Path.Combine(home, "LocalLow/ValvoLio/Outcore/test.log");
            Directory.CreateDirectory(Path.Combine(home, "Roaming"));
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.WriteAllText(log, "previous run\n");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "Roaming"));

            var logger = new FileLogger("test");
            // The stale file is gone right after construction, before anything is logged.
            Assert.False(File.Exists(log));
            logger.Log("a");
            logger.LogWarning("b");
            logger.LogError("c");

            Assert.Equal(new[] { "a", "warning: b", "error: c" }, File.ReadAllLines(log));
        }
    }
}
