/*
 * Checks three shared helpers in isolation: the compile-time logger's exception entry, set
 * equality in the common HashSet, and the leftmost-match and Reset behaviour of the combined fast
 * regex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Common.FastRegex;
using Xunit;

namespace Wellavan.Afterburner.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CompileTimeLoggerWritesExceptionWithMarkedCodeExcerpt()
        {
            // The log is a shared file in the installation's log folder and may hold earlier
            // entries, so a fresh GUID marks the entry written by this call.
            string logPath = Path.Combine(Utils.InstallationPath, CompileTimeLogger.LOG_DIR_NAME, "Afterburner.log");
            string marker = Guid.NewGuid().ToString();

            // The position 8 falls right after "ldarg.0 " (eight characters), so the excerpt is
            // expected with the marker in front of "call".
            CompileTimeLogger.LogException(marker, new CodeException("bad IL", "ldarg.0 call", 8));

            string log = File.ReadAllText(logPath);
            // The entry uses \r\n line endings even when the tests run on Linux.
            Assert.Contains("Message: " + marker + "\r\n", log);
            Assert.Contains("Exception: bad IL", log);
            Assert.Contains("ldarg.0 <@>call", log);
            Assert.Contains("Informational Version: 2.0.0 Beta", log);
        }

        [Fact]
        public void HashSetSetEqualsCountsRepeatedItemsOnce()
        {
            var set = new Common.HashSet<string>(new[] { "a", "b" });

            // Duplicates in the other sequence do not matter: { "b", "a", "a" } holds exactly a
            // and b; { "a", "a" } lacks b, so it is not equal.
            Assert.True(set.SetEquals(new[] { "b", "a", "a" }));
            Assert.False(set.SetEquals(new[] { "a", "a" }));
        }

        /// <summary>
        /// A match near the input's end bounds the search for a longer hint still behind it; after
        /// Reset, a new input gets its own match and not one kept from the input before.
        /// </summary>
        [Fact]
        public void FastComboRegex_FindsTheLeftmostMatchNearTheEndAndAfterReset()
        {
            // In "abcdef-x" the hint "abcdef" appears at 0 but its regex needs a Z after it, so
            // the only real match is "x" at 7.
            var nearEnd = new FastComboRegex(new List<Regex> { new Regex("x"), new Regex("abcdefZ") }, new List<string> { "x", "abcdef" });
            Assert.Equal(7, nearEnd.Match("abcdef-x").Index);

            var combo = new FastComboRegex(new List<Regex> { new Regex("a"), new Regex("b") }, new List<string> { "a", "b" });
            // Both regexes can match "ab"; the leftmost one, "a" at 0, wins.
            Assert.Equal(0, combo.Match("ab").Index);
            combo.Reset();
            // After Reset, "xxa" is searched on its own and its "a" at 2 is found, with group 0
            // holding the matched text.
            FastMatch match = combo.Match("xxa");
            Assert.Equal(2, match.Index);
            Assert.Equal("a", match.Groups[0].Value);
        }
    }
}
