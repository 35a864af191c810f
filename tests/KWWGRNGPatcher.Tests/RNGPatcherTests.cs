/*
 * Drives the RNGPatcher command-line entry point with argument arrays and checks its exit code,
 * console output, patched file and log. Each patch test writes the shared config text to a fresh
 * temp file in a chosen encoding, then calls Start through Run. Run deletes the log first, so each
 * log assertion reads only the latest run. Successful patches must change just the targeted value
 * and keep every comment, trailing comma and space.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace KWWGRNGPatcher.Tests
{
    // One class: every run appends to the same RNGPatcher.log.
    public class RNGPatcherTests
    {
        private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "RNGPatcher.log");

        /// <summary>
        /// Holds a comment and trailing commas, so the patcher must accept them; expected results
        /// come from string Replace on this text, so any other edit fails the comparison.
        /// </summary>
        private const string Config = """
            {
              // Marker settings
              "def": {
                "enemySpottedMarker": {
                  "enabled": true,
                  "alpha": 100,
                  "sizes": [1, 2],
                  "name": "abc",
                },
                "other":{ "enabled": false, "name": "x" }
              },
            }

            """;

        private static string WriteConfig(Encoding encoding)
        {
            // A random name keeps tests from sharing a file.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            File.WriteAllText(path, Config, encoding);
            return path;
        }

        private static int Run(params string[] args)
        {
            // File.Delete does not throw when the file is absent, so the first run needs no check.
            File.Delete(LogPath);
            return new RNGPatcher.RNGPatcher().Start(args);
        }

        [Fact]
        public void NoArgumentsAndHelp_PrintToTheConsole()
        {
            // Console output is swapped process-wide, so the finally block restores it even when
            // an assertion fails.
            var console = Console.Out;
            try
            {
                var output = new StringWriter();
                Console.SetOut(output);
                Assert.Equal(0, Run());
                Assert.Contains("Specify --help for a list of available options and commands.", output.ToString());

                // Clearing the buffer keeps the no-argument text from satisfying the help
                // assertions.
                output.GetStringBuilder().Clear();
                Assert.Equal(0, Run("--help"));
                Assert.Contains("is a simple command line utility for patching values World of Tanks configs.", output.ToString());
                Assert.Contains("Patch", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Patch_SetsValueAndKeepsEveryOtherLine()
        {
            var file = WriteConfig(new UTF8Encoding(false));

            Assert.Equal(0, Run("patch", "-f", file, "-t", "def,enemySpottedMarker,enabled", "-v", "false"));

            Assert.Equal(Config.Replace("\"enabled\": true,", "\"enabled\": false,"), File.ReadAllText(file));
            // The log reports the target in lower case, so enemySpottedMarker appears as
            // enemyspottedmarker.
            Assert.Contains("'def,enemyspottedmarker,enabled' has been patched.", File.ReadAllText(LogPath));
        }

        [Theory]
        [InlineData("def,other,enabled", "true", "{ \"enabled\": false, \"name\": \"x\" }", "{ \"enabled\": true, \"name\": \"x\" }")]
        [InlineData("def,enemySpottedMarker,sizes", "[3, 4]", "\"sizes\": [1, 2],", "\"sizes\": [3, 4],")]
        [InlineData("def,enemySpottedMarker,name", "\"xyz\"", "\"name\": \"abc\",", "\"name\": \"xyz\",")]
        public void Patch_ReplacesEachKindOfValue(string target, string value, string before, string after)
        {
            var file = WriteConfig(new UTF8Encoding(false));

            Assert.Equal(0, Run("patch", "-f", file, "-t", target, "-v", value));

            Assert.Equal(Config.Replace(before, after), File.ReadAllText(file));
        }

        [Fact]
        public void Patch_SkipsOnlyAnEqualValue()
        {
            var file = WriteConfig(new UTF8Encoding(false));

            Assert.Equal(0, Run("patch", "-f", file, "-t", "def,enemySpottedMarker,enabled", "-v", "true"));
            Assert.Equal(Config, File.ReadAllText(file));
            // An equal value leaves the file byte-for-byte unchanged and logs a skip.
            Assert.Contains("No need to update the value of 'enabled'", File.ReadAllText(LogPath));

            // 10 is a prefix of the current 100 but a different value, so it must still be
            // written.
            Assert.Equal(0, Run("patch", "-f", file, "-t", "def,enemySpottedMarker,alpha", "-v", "10"));
            Assert.Equal(Config.Replace("\"alpha\": 100,", "\"alpha\": 10,"), File.ReadAllText(file));
        }

        [Theory]
        [InlineData(65001)] // UTF-8 with BOM
        [InlineData(1200)]  // UTF-16 LE
        public void Patch_KeepsTheFileEncoding(int codePage)
        {
            var encoding = Encoding.GetEncoding(codePage);
            var file = WriteConfig(encoding);

            Assert.Equal(0, Run("patch", "-f", file, "-t", "def,enemySpottedMarker,enabled", "-v", "false"));

            var bytes = File.ReadAllBytes(file);
            // The slice compares the leading bytes with the encoding's byte order mark, proving
            // the mark was written back.
            Assert.Equal(encoding.GetPreamble(), bytes[..encoding.GetPreamble().Length]);
            Assert.Contains("\"enabled\": false,", encoding.GetString(bytes));
        }

        [Theory]
        [InlineData(new[] { "patch", "-f", "missing.json", "-t", "def,enemySpottedMarker,enabled", "-v", "false" }, "does not exist")]
        [InlineData(new[] { "patch", "-f", "FILE", "-t", "", "-v", "false" }, "Target path is not defined.")]
        [InlineData(new[] { "patch", "-f", "FILE", "-t", "def,enemySpottedMarker,enabled" }, "Target value is not defined.")]
        [InlineData(new[] { "patch", "-f", "FILE", "--bogus" }, "--bogus")]
        [InlineData(new[] { "patch", "-f", "FILE", "-t", "def,nothere,enabled", "-v", "false" }, "Target path 'def,nothere,enabled' was not found.")]
        public void Patch_FailsWithTheReasonInTheLog(string[] args, string reason)
        {
            var file = WriteConfig(new UTF8Encoding(false));

            // Attribute data must be constant, so each "FILE" argument becomes the temp file's
            // path here; every listed failure must return 1.
            Assert.Equal(1, Run(Array.ConvertAll(args, a => a == "FILE" ? file : a)));

            // Even failed runs must leave the file exactly as written.
            Assert.Equal(Config, File.ReadAllText(file));
            Assert.Contains(reason, File.ReadAllText(LogPath));
        }
    }
}
