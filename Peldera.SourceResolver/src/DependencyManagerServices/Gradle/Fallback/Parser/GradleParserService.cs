/*
 * Turns Gradle build-script text into a GradleNode tree under a node named "RootNode". The text is
 * cleaned first: the comments pre-processor runs, then spaces are trimmed on each line, then empty
 * lines are removed. The scanner then reads one character at a time into a buffer. A line break, a
 * brace or the end of input flushes the buffer as a trimmed node name. The current parent moves
 * down on '{' and up on '}', and a quote flag keeps braces inside string literals as text.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Autofac.Features.Indexed;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Models;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Parser
{
    /// <summary>
    /// Builds a tree from the build file text: a line or a '{' starts a node, and '}' closes the
    /// current block. Braces inside quoted strings are kept as text and do not open or close blocks.
    /// </summary>
    public sealed class GradleParserService : IGradleParserService
    {
        private readonly IPreProcessor _commentsPreProcessor;
        /// <summary>
        /// With Multiline, '^' and '$' match at every line, so these patterns trim runs of spaces
        /// on each line. Tabs are not matched here; the scanner drops them instead.
        /// </summary>
        private const string WhiteSpacesAtBeginOfLineRegex = @"^ +";
        private const string WhiteSpacesAtEndOfLineRegex = @" +$";
        /// <summary>
        /// This matches a '\n' at the start of a line, which is an empty line. The scanner skips
        /// empty buffers anyway.
        /// </summary>
        private const string EmptyLineRegex = @"^\n";

        public GradleParserService(IIndex<string, IPreProcessor> preProcessors)
        {
            _commentsPreProcessor = preProcessors["CommentsPreProcessor"];
        }

        public GradleNode Parse(string fileContent)
        {
            fileContent = CleanFileContent(fileContent);

            var builderReader = new StringReader(fileContent);
            var root = new GradleNode("RootNode");
            var parent = root;
            var tempBuff = new StringBuilder();
            // Holds the opening quote character while inside a string literal and '\0' outside
            // one. A line break does not reset it, so an unmatched quote keeps later braces as
            // text until the same quote character appears again.
            var quote = '\0';

            while (builderReader.Peek() > 0)
            {
                var c = (char)builderReader.Read();

                switch (c)
                {
                    case '\n':
                        {
                            var str = FormatString(tempBuff);
                            if (!string.IsNullOrEmpty(str))
                            {
                                // Content that is not terminated by a newline or brace before EOF
                                // is flushed after the loop.
                                parent.AppendChildNode(new GradleNode(str, parent));
                            }

                            tempBuff = new StringBuilder();
                            break;
                        }

                    case '{':
                        {
                            if (quote != '\0')
                            {
                                tempBuff.Append(c);
                                break;
                            }

                            // For 'android {', the text 'android' is flushed and becomes the new
                            // parent. When the buffer is empty, as with a brace alone on its own
                            // line, no node opens and the block's lines attach to the current
                            // parent.
                            var str = FormatString(tempBuff);
                            if (!string.IsNullOrEmpty(str))
                            {
                                var node = new GradleNode(str, parent);
                                parent.AppendChildNode(node);
                                parent = node;
                            }

                            tempBuff = new StringBuilder();

                            break;
                        }

                    case '}':
                        {
                            if (quote != '\0')
                            {
                                tempBuff.Append(c);
                                break;
                            }

                            // Text before the brace on the same line becomes the block's last
                            // child before the parent moves up. For example, 'ext { a = 1 }' gives
                            // node 'ext' with child 'a = 1'.
                            var str = FormatString(tempBuff);

                            if (!string.IsNullOrEmpty(str))
                            {
                                parent.AppendChildNode(new GradleNode(str, parent));
                            }

                            // The root has no parent, so a surplus '}' leaves the root as the
                            // current parent.
                            parent = parent.GetParent() ?? root;
                            tempBuff = new StringBuilder();

                            break;
                        }

                    case '"':
                    case '\'':
                        // Only the same character closes a string, so an apostrophe inside a
                        // double-quoted string stays text and does not change the state.
                        if (quote == '\0')
                        {
                            quote = c;
                        }
                        else if (quote == c)
                        {
                            quote = '\0';
                        }

                        tempBuff.Append(c);
                        break;

                    // Carriage returns and tabs are dropped everywhere, inside strings too, so
                    // 'a\tb' becomes 'ab'.
                    case '\r':
                    case '\t':
                        continue;

                    default:
                        tempBuff.Append(c);
                        break;
                }
            }

            var last = FormatString(tempBuff);
            if (!string.IsNullOrEmpty(last))
            {
                parent.AppendChildNode(new GradleNode(last, parent));
            }

            return root;
        }

        /// <summary>
        /// The comments pre-processor runs before trimming, and trimming runs before empty-line
        /// removal, so lines holding only spaces become empty and are then removed.
        /// </summary>
        private string CleanFileContent(string fileContent)
        {
            fileContent = _commentsPreProcessor.PreProcess(fileContent);
            fileContent = RemoveWhiteSpaces(fileContent);
            return RemoveEmptyLines(fileContent);
        }

        private string RemoveEmptyLines(string fileContent) => Regex.Replace(fileContent, EmptyLineRegex, string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);

        private string RemoveWhiteSpaces(string fileContent)
        {
            fileContent = Regex.Replace(fileContent, WhiteSpacesAtBeginOfLineRegex, string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return Regex.Replace(fileContent, WhiteSpacesAtEndOfLineRegex, string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        private string FormatString(StringBuilder sb) => sb.ToString().Trim();
    }
}
