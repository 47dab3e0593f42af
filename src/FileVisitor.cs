/*
 * Searches one file for a regular expression and prints every match to the console, and can
 * optionally rewrite the file with replacements. The whole file is read into memory, its CRLF
 * pairs are turned into LF, and then UserRegex runs over the text. Each match is printed with its
 * full path, its line and column, and a window of its line cut to OutputWidth with the match
 * highlighted. When ReplacementText is set, the same exclusively opened stream is truncated and
 * rewritten. The counters add up across calls on one instance, and UserRegex must be set before
 * VisitFile runs.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Jaldaren
{
    class FileVisitor
    {
        /// <summary>
        /// Running totals over all VisitFile calls, and they are never reset here.
        /// </summary>
        internal int FilesSearched;
        internal int FilesFound;
        internal int MatchesFound;
        internal Regex UserRegex;
        internal string ReplacementText;

        /// <summary>
        /// The greatest number of context characters printed around a match whose line is longer
        /// than this.
        /// </summary>
        internal ushort OutputWidth = 78;
        /// <summary>
        /// RightToLeft makes Match and Matches with a start index search backward, so they find
        /// line starts at or before that index.
        /// </summary>
        internal static readonly Regex LineStartRTL = new Regex("^", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.RightToLeft);
        /// <summary>
        /// Matching "$" in multiline mode finds the position just before the next newline, or the
        /// end of the text.
        /// </summary>
        internal static readonly Regex LineTermLTR = new Regex("$", RegexOptions.Multiline | RegexOptions.Compiled);
        
        public void VisitFile(string relpath)
        {
            var fileAccess = FileAccess.Read;
            var fileShare = FileShare.Read;

            // Any non-null value, even an empty string, switches on replace mode.
            if(ReplacementText != null) 
            { 
                // If writing, open in exclusive mode.
                fileAccess = FileAccess.ReadWrite;
                fileShare = FileShare.None;
            }

            try
            {
                using(var fileStream = new FileStream(relpath, FileMode.Open, fileAccess, fileShare))
                using(var fileReader = new StreamReader(fileStream, Encoding.Default, true))
                {
                    // Encoding.Default is used only when the stream has no byte order mark, and
                    // the encoding that is found is reused for the rewrite.
                    var fileContents = fileReader.ReadToEnd();
                    
                    // The only one we need to normalize is \r\n -> \n, because the \r doesn't mess up anything.
                    fileContents = fileContents.Replace("\r\n", "\n");

                    // A file that fails to open or read throws before this point, so it is not
                    // counted.
                    FilesSearched++;
                    var matches = UserRegex.Matches(fileContents);
                    if(matches.Count > 0)
                    {
                        FilesFound++;
                        MatchesFound += matches.Count;

                        foreach(Match m in matches)
                        {
                            var lineNo        = LineStartRTL.Matches(fileContents, m.Index).Count;
                            // Using the same text and a match at 7, the nearest line start is 6,
                            // so the column is 7 - 6 + 1 = 2.
                            var charNo        = m.Index - /*FirstLineStart=*/LineStartRTL.Match(fileContents, m.Index).Index + /*for non-zero-based=*/1;

                            var matchStart    = m.Index;
                            var matchEnd      = m.Index + m.Length;
                            var lineStart     = LineStartRTL.Match(fileContents, matchStart).Index;
                            // For a match that spans several lines, the window runs to the end of
                            // the line where the match ends.
                            var lineEnd       = LineTermLTR.Match (fileContents, matchEnd) .Index;
                            var lineLength    = lineEnd - lineStart;

                            // The window centres on the match and never cuts into the match
                            // itself. For a 200-character line with a 4-character match at 5 and
                            // width 78, the first pass gives 0..46, and the widening step turns it
                            // into 0..78.
                            if(lineLength > OutputWidth)
                            {
                                int trimMin = lineStart,
                                    trimMax = lineEnd,
                                    trimMid = m.Index + (m.Length / 2);
                                lineStart = Math.Min(Math.Max(trimMin, trimMid - OutputWidth/2), matchStart);
                                lineEnd   = Math.Min(Math.Max(matchEnd, trimMid + OutputWidth/2), trimMax);
                                // The window is widened only when the line edge clipped it. A
                                // match longer than OutputWidth is printed in full.
                                if(lineEnd - lineStart < OutputWidth)
                                {
                                    lineStart = Math.Max(trimMin, lineEnd - OutputWidth);
                                    lineEnd   = Math.Min(trimMax, lineStart + OutputWidth);
                                }
                            }

                            var firstPart     = fileContents.Substring(lineStart, matchStart - lineStart);
                            var matchPart     = fileContents.Substring(matchStart, m.Length);
                            var lastPart      = fileContents.Substring(matchEnd, lineEnd - matchEnd);

                            // Tabs become spaces and newlines become ¶, so every match prints on
                            // one console line.
                            firstPart = firstPart.Replace('\t', ' ');
                            matchPart = matchPart.Replace('\t', ' ');
                            lastPart  = lastPart .Replace('\t', ' ');
                            firstPart = firstPart.Replace('\n', '¶');
                            matchPart = matchPart.Replace('\n', '¶');
                            lastPart  = lastPart .Replace('\n', '¶');

                            // Actually spit the result out to console.
                            Console.WriteLine();
                            SafeConsoleColorSetter.SetColor(ConsoleColor.Green);
                            Console.Write("{0}", Path.GetFullPath(relpath));
                            SafeConsoleColorSetter.SetColor(ConsoleColor.White);
                            Console.Write("({0},{1}): ", lineNo, charNo);
                            SafeConsoleColorSetter.ResetColor();
                            Console.WriteLine();

                            SafeConsoleColorSetter.ResetColor();
                            Console.Write("{0}", firstPart);
                            SafeConsoleColorSetter.SetColor(ConsoleColor.Gray, ConsoleColor.DarkGray);
                            Console.Write("{0}", matchPart);
                            SafeConsoleColorSetter.ResetColor();
                            SafeConsoleColorSetter.ResetColor();
                            Console.Write("{0}", lastPart);

                            SafeConsoleColorSetter.ResetColor();
                            Console.WriteLine();
                        }

                        // Files without matches are never rewritten.
                        if(ReplacementText != null)
                        {
                            // Only at the last second, before writing the file.
                            fileStream.SetLength(0);
                            using(var fileWriter = new StreamWriter(fileStream, fileReader.CurrentEncoding))
                            {
                                // Perform replacment.
                                fileContents = UserRegex.Replace(fileContents, ReplacementText);

                                // Re-normalize to CRLF format.
                                fileContents = fileContents.Replace("\n", Environment.NewLine);

                                fileWriter.Write(fileContents);
                            }
                        }
                    }
                }
            }
            // A read-only file opened for replacement throws UnauthorizedAccessException, which
            // is reported here too so the rest of its directory is still searched.
            catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException)
            {
                SafeConsoleColorSetter.SetColor(ConsoleColor.Yellow);
                Console.Error.WriteLine(ex.Message);
                SafeConsoleColorSetter.ResetColor();
            }
        }
    }
}
