/*
 * Patches one value inside a JSON-like config file from the command line, rewriting the file line
 * by line so that comment lines and all untouched lines stay as they were. Main builds an
 * RNGPatcher, whose constructor sets the shared AppTitle used by logging and the CLI, and Start
 * frames the run with log separators and hands the arguments to CommandHandler. The "patch"
 * command checks its three options, walks the lines while stepping through the comma-separated key
 * path, and patches the first line that holds the final key. It then writes the result back in the
 * encoding DetectEncoding found. Exit code 0 means success and 1 means a failure, which is logged
 * to a file beside the executable.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using McMaster.Extensions.CommandLineUtils;

namespace RNGPatcher
{
    internal class Program
    {
        /// <summary>
        /// The process exit code is whatever Start returns: 0 on success, 1 on a logged failure.
        /// </summary>
        private static int Main(string[] args) => new RNGPatcher().Start(args);
    }

    public partial class RNGPatcher
    {
        /// <summary>
        /// The log file sits in the application's base directory. Using LogFile before its
        /// declaration works because a const is resolved at compile time.
        /// </summary>
        private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, LogFile);
        private const string LogFile = "RNGPatcher.log";
        /// <summary>
        /// Set once by the constructor and read by WriteToLog and the CLI name, so an instance must
        /// be constructed before Start runs.
        /// </summary>
        private static string AppTitle;

        /// <summary>
        /// Lines whose first non-blank characters are // count as comments and are copied through
        /// without key matching.
        /// </summary>
        [GeneratedRegex(@"^\s*\/\/")]
        private static partial Regex RegexStartsWithComment();
        /// <summary>
        /// True when the value contains a bracketed, comma-separated list of integers such as "[1,
        /// -2, 3]". This switches LineContainsKey to its array pattern.
        /// </summary>
        [GeneratedRegex(@"\[(\s*-?\d+\s*(?:,\s*-?\d+\s*)*)\]")]
        private static partial Regex RegexIsArray();

        public RNGPatcher()
        {
            var appName = Assembly.GetEntryAssembly()?.GetName().Name;
            // Falls back to "RNGPatcher" when the entry assembly is missing or has a blank name.
            Console.Title = AppTitle = !string.IsNullOrWhiteSpace(appName) ? appName : "RNGPatcher";
        }


        /// <summary>
        /// The separator lines are written before and after the command so that each run's entries
        /// are grouped in the appended log.
        /// </summary>
        public int Start(string[] args) {
            WriteToLog($"====================================================", true);

            // Logic for your patcher Start
            int returnCode = CommandHandler(args);

            WriteToLog($"====================================================", true);
            return returnCode;
        }

        /// <summary>
        /// Messages passed with writeLog false are dropped. Each written message opens the log
        /// file, appends one line prefixed with the app title, and closes it.
        /// </summary>
        private static void WriteToLog(string message, bool writeLog) {
            var fullMessage = $"[{AppTitle}]: {message}";

            if (!writeLog) return;
            using var log = File.AppendText(LogPath);
            log.WriteLine(fullMessage);
        }

        #region CLI Handler

        /// <summary>
        /// Returns the exit code of the executed handler, or 1 when parsing or execution throws.
        /// Unknown arguments throw because throwOnUnexpectedArg is true.
        /// </summary>
        private static int CommandHandler(string[] args)
        {
            var cli = new CommandLineApplication(throwOnUnexpectedArg: true)
            {
                Name = AppTitle,
                Description = $"{AppTitle} is a simple command line utility for patching values World of Tanks configs."
            };

            cli.HelpOption("-?|-h|--help");

            // Runs when no subcommand is given: it shows a hint and still exits with 0.
            cli.OnExecute(() =>
            {
                WriteToLog($"No options specified.", false);
                cli.ShowHint();
                return 0;
            });

            #region Patch Command
            cli.Command("patch", command =>
            {
                command.Name = "Patch";
                command.Description = "Patches a value in the specified config file while preserving comments and structure.";
                command.ExtendedHelpText = "Patches a value in the specified config file while preserving comments and structure.";

                // Configures help
                command.HelpOption("-?|-h|--help");

                // Configures command
                var fileOption = command.Option("-f|--file <filepath>", "Path to the file to upload.", CommandOptionType.SingleValue);
                var targetPathOption = command.Option("-t|--target <target-path>", "The path to the target (comma-separated, e.g., def,enemySpottedMarker,enabled).", CommandOptionType.SingleValue);
                var targetValueOption = command.Option("-v|--value <target-value>", "The value to set the target to (raw value, e.g., false or 100 or \"hello\").", CommandOptionType.SingleValue);

                // Any validation or patch failure is thrown inside the try, logged with its full
                // exception text, and mapped to exit code 1. The file is written only when a
                // target line was found.
                command.OnExecute(() =>
                {
                    WriteToLog($"{command.Name}: Executing...", false);

                    // Read options
                    var filePath = fileOption.Value();
                    var targetPath = targetPathOption.Value();
                    var targetValue = targetValueOption.Value();

                    try
                    {
                        // Validate options
                        if (string.IsNullOrWhiteSpace(filePath))
                        {
                            throw new Exception("File path is not defined.");
                        }
                        else if (!File.Exists(filePath))
                        {
                            throw new FileNotFoundException($"The file at '{filePath}' does not exist.");
                        }
                        else if (string.IsNullOrWhiteSpace(targetPath))
                        {
                            throw new Exception("Target path is not defined.");
                        }
                        else if (string.IsNullOrWhiteSpace(targetValue))
                        {
                            throw new Exception("Target value is not defined.");
                        }

                        // Lowercasing does not stop matches against mixed-case keys, because every
                        // key pattern below turns on case-insensitive matching around the key.
                        targetPath = targetPath.ToLower();

                        WriteToLog($"{command.Name}: Patching file: '{Path.GetFileName(filePath)}', TargetPath: '{targetPath}', TargetValue: '{targetValue}'", true);

                        // Segments are trimmed, so "def, enemySpottedMarker, enabled" yields the
                        // same three keys as the unspaced form.
                        var targetPaths = targetPath.Split(',').Select(p => p.Trim()).ToArray();
                        if (targetPaths.Length == 0)
                        {
                            throw new Exception("Target path is empty.");
                        }

                        // The encoding is found before reading so that the same one serves both
                        // ReadAllLines and WriteAllLines.
                        Encoding fileEncoding = DetectEncoding(filePath);

                        int index = 0;
                        int lastIndex = targetPaths.Length - 1;

                        if (lastIndex < 0)
                            throw new IndexOutOfRangeException("TargetPath out of range");

                        // The last segment is the key whose value gets replaced. The earlier
                        // segments are parents that must appear, in order, on earlier lines.
                        var targetKey = targetPaths[lastIndex];

                        bool targetValueIsArray = RegexIsArray().IsMatch(targetValue);

                        string[] lines = File.ReadAllLines(filePath, fileEncoding);
                        List<string> output = [];

                        // Once a line is patched or found already correct, this flag makes every
                        // later line copy through unchanged, so only the first match is touched.
                        bool anyPatched = false;
                        foreach (var line in lines)
                        {
                            // Comment lines are never matched, so a commented-out key cannot
                            // advance the path or be patched.
                            if (RegexStartsWithComment().IsMatch(line) || anyPatched)
                            {
                                output.Add(line);
                                continue;
                            }

                            string modified = line;
                            // index never passes the last segment, because advancing requires
                            // currentPath to differ from targetKey, and the last segment is
                            // targetKey.
                            var currentPath = targetPaths[index];

                            // Checks if any key in line matches current path target
                            bool matchesCurrentPath = Regex.IsMatch(modified, "\"(?i)" + currentPath + @"(?-i)""\s*:\s*.*,?");

                            // Lines that do not mention the current segment as a key fall through
                            // and are copied unchanged.
                            if (matchesCurrentPath)
                            {
                                // A parent line advances the path only when it starts with the key
                                // and does not also hold the target key inline. For
                                // def,enemySpottedMarker,enabled, the line "def": { moves index
                                // from 0 to 1.
                                bool shouldAdvance = currentPath != targetKey && LineStartsWithKey(modified, currentPath) && !LineContainsKey(modified, targetKey, targetValueIsArray);
                                if (shouldAdvance)
                                {
                                    // Found a parent key at this index - move to next path segment and output line unchanged
                                    output.Add(modified);
                                    index++;
                                    continue;
                                }

                                bool isTargetKey = currentPath == targetKey && LineStartsWithKey(modified, targetKey);
                                // Covers a target that sits inline on the current parent's line.
                                // For example, with current segment enemySpottedMarker, the line
                                // "enemySpottedMarker": { "enabled": true } is patched in place
                                // without advancing.
                                bool isTargetValuePair = !LineStartsWithKey(modified, targetKey) && LineContainsKey(modified, targetKey, targetValueIsArray);
                                if (isTargetKey || isTargetValuePair)
                                {
                                    // The lookahead rejects a value that merely begins with the
                                    // new one. With value 10, "x": 100 does not count as already
                                    // set, because the next character is a digit.
                                    bool hasTargetValue = Regex.IsMatch(modified, "\"(?i)" + targetKey + @"(?-i)""\s*:\s*" + Regex.Escape(targetValue) + @"(?![\w.])");
                                    if (hasTargetValue)
                                    {
                                        // An already-correct value still counts as found, so the
                                        // file is rewritten with identical lines instead of
                                        // failing.
                                        WriteToLog($"{command.Name}: No need to update the value of '{targetKey}'", true);
                                        output.Add(modified);
                                        anyPatched = true;
                                        continue;
                                    }
                                    else
                                    {
                                        // Patch value while preserving trailing comma
                                        modified = PatchLine(modified, targetKey, targetValue);
                                        WriteToLog($"{command.Name}: '{targetPath}' has been patched.", true);
                                        output.Add(modified);
                                        anyPatched = true;
                                        continue;
                                    }
                                }
                            }

                            output.Add(modified); // Nothing matched, just add the line as-is
                        }

                        // If changes were made, write back
                        if (anyPatched)
                        {
                            // ReadAllLines dropped the original line terminators, so WriteAllLines
                            // rejoins the lines with the platform newline.
                            File.WriteAllLines(filePath, output, fileEncoding);
                        }
                        else
                        {
                            // Reaching here means no line matched the full path in order, which is
                            // reported as exit code 1.
                            throw new Exception($"Target path '{targetPath}' was not found.");
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteToLog($"{command.Name}: Exception: {ex}.", true);
                        return 1;
                    }

                    WriteToLog($"{command.Name}: Finished successfully.", false);
                    return 0;


                    // True only when the key is the first token on the line, with optional leading
                    // whitespace before its opening quote.
                    static bool LineStartsWithKey(string line, string key) => Regex.IsMatch(line, "^\\s*\"(?i)" + key + @"(?-i)""\s*:.*");

                    // Unlike LineStartsWithKey, this matches the key anywhere on the line, with
                    // the value shape chosen by GetTargetRegexTest.
                    static bool LineContainsKey(string line, string key, bool isTargetValueArray) => Regex.IsMatch(line, GetTargetRegexTest(key, isTargetValueArray));
                    static string GetTargetRegexTest(string target, bool isArray)
                    {
                        if (isArray)
                        {
                            // Matches: "key": [comma-separated int list], or "key": [comma-separated int list]
                            return $@"""(?i){target}(?-i)""\s*:\s*\[(\s*\d+\s*(?:,\s*\d+\s*)*)\],?";
                        }
                        else
                        {
                            // Matches: "key": followed by a quoted string or any value up to the next comma
                            return $@"""(?i){target}(?-i)""\s*:\s*(\""\""(?:\\.|[^""""\\])*""""|[^,\r\n]+)";
                        }
                    }

                    // Replaces the old value after the key with the raw new value and keeps the
                    // key, colon, spacing and any trailing comma. For example, "enabled": true,
                    // with value false becomes "enabled": false,
                    static string PatchLine(string line, string target, string value)
                    {
                        string pattern = @"(""(?i)" + Regex.Escape(target) + @"(?-i)""\s*:\s*)" +
                                         @"(""(?:\\.|[^""\\])*""|" + // String
                                          @"\[(?:[^\[\]\r\n]|""(?:\\.|[^""\\])*"")*\]|" + // Array
                                          @"\{(?:[^{}\r\n]|""(?:\\.|[^""\\])*"")*\}|" + // Object
                                          @"-?\d+(?:\.\d+)?|" + // Number
                                          @"true|false|null)" + // Boolean/null
                                          @"(,?)"; // Trailing comma

                        // Every occurrence of the key on the line is rewritten, not just the
                        // first.
                        return Regex.Replace(line, pattern, m =>
                        {
                            // Group 1 holds the key with its colon and spacing, group 2 the
                            // discarded old value, and group 3 the optional trailing comma.
                            return m.Groups[1].Value + value + m.Groups[3].Value;
                        }, RegexOptions.IgnorePatternWhitespace);
                    }
                });
            }, throwOnUnexpectedArg: true);
            #endregion

            // Parsing errors and other exceptions thrown outside the patch handler's own try are
            // logged by message only.
            try
            {
                return cli.Execute(args);
            }
            catch (CommandParsingException ex)
            {
                WriteToLog($"{cli.Name}: {ex.Message}.", true);
            }
            catch (Exception ex)
            {
                WriteToLog($"{cli.Name}: {ex.Message}.", true);
            }

            return 1;
        }
        #endregion

        // Attempts to preserve the UTF encoding of the file.
        static Encoding DetectEncoding(string filePath)
        {
            using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // Files under 3 bytes cannot hold the checked markers and are read with the default
            // encoding.
            if (file.Length < 3)
                return Encoding.Default;

            byte[] buffer = new byte[4];
            // Reads at most 4 bytes. For a 3-byte file, the fourth buffer entry stays zero.
            file.ReadExactly(buffer, 0, (int)Math.Min(buffer.Length, file.Length));

            // The four-byte check in the second branch must come before the two-byte check after
            // it, which tests the same first two bytes and would otherwise claim those files.
            if (buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
                return Encoding.UTF8;
            else if (buffer[0] == 0xFF && buffer[1] == 0xFE && buffer[2] == 0x00 && buffer[3] == 0x00)
                return Encoding.UTF32;
            else if (buffer[0] == 0xFF && buffer[1] == 0xFE)
                return Encoding.Unicode;
            else if (buffer[0] == 0xFE && buffer[1] == 0xFF)
                return Encoding.BigEndianUnicode;
            else if (buffer[0] == 0x00 && buffer[1] == 0x00 && buffer[2] == 0xFE && buffer[3] == 0xFF)
                return new UTF32Encoding(bigEndian: true, byteOrderMark: true);

            // Files without a recognized byte-order mark are read and written with the default
            // encoding.
            return Encoding.Default;
        }
    }
}
