using System;
using System.IO;
using Wellavan.Afterburner.Common;
using Xunit;

namespace Wellavan.Afterburner.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CompileTimeLoggerWritesExceptionWithMarkedCodeExcerpt()
        {
            string logPath = Path.Combine(Utils.InstallationPath, CompileTimeLogger.LOG_DIR_NAME, "Afterburner.log");
            string marker = Guid.NewGuid().ToString();

            CompileTimeLogger.LogException(marker, new CodeException("bad IL", "ldarg.0 call", 8));

            string log = File.ReadAllText(logPath);
            Assert.Contains("Message: " + marker + "\r\n", log);
            Assert.Contains("Exception: bad IL", log);
            Assert.Contains("ldarg.0 <@>call", log);
            Assert.Contains("Informational Version: 2.0.0 Beta", log);
        }

        [Fact]
        public void HashSetSetEqualsCountsRepeatedItemsOnce()
        {
            var set = new Common.HashSet<string>(new[] { "a", "b" });

            Assert.True(set.SetEquals(new[] { "b", "a", "a" }));
            Assert.False(set.SetEquals(new[] { "a", "a" }));
        }
    }
}
