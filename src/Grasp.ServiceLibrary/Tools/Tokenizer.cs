using System.Linq;
using System.Text.RegularExpressions;

namespace Grasp.ServiceLibrary.Tools
{
    public interface Tokenizer
    {
        string[] tokenize(string text);
    }

    /// <summary>Splits a text into its lower-case words at white space and special characters.</summary>
    public class SpecialCharsTokenizer : Tokenizer
    {
        public string[] tokenize(string text)
        {
            return Regex.Split((text ?? "").ToLowerInvariant(), @"[^\w]+").Where(x => x != "").ToArray();
        }
    }
}
