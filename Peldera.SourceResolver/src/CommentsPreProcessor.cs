/*
 * Removes block comments, then line comments, from file text.
 */
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver
{
    public sealed class CommentsPreProcessor : IPreProcessor
    {
        private const string CommentBlockRegex = @"\/\*[\s\S]*?\*\/";
        private const string SingleLineCommentRegex = @"(?<!:)\/\/.*"; //handling the cases of plugin url { url = http://www.whatever.com/} (avoid :// )

        public string PreProcess(string fileContent)
        {
            fileContent = Regex.Replace(fileContent, CommentBlockRegex, string.Empty, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return Regex.Replace(fileContent, SingleLineCommentRegex, string.Empty, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }
    }
}
