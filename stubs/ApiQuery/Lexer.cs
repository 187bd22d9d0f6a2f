// Stand-in for ApiQuery.Core.FilterParser (not served by any registry): the tokenizer shared by
// FilterParser and OrderParser. Written from the caller, ExecuteQueryRepo.BuildSQlFilter/BuildSQlOrderby.

using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ApiQuery.Core.FilterParser
{
    internal enum TokenKind
    {
        Identifier,
        Text,
        Number,
        Operator,
        LeftParen,
        RightParen,
        Comma,
        End,
    }

    /// <param name="Text">the token as written</param>
    /// <param name="Value">text constants: the text without quotes; numbers: normalised; operators: eq/ne/gt/ge/lt/le</param>
    /// <param name="Position">1-based position of the first character</param>
    internal sealed record Token(TokenKind Kind, string Text, string Value, int Position)
    {
        public bool IsKeyword(string keyword)
            => Kind == TokenKind.Identifier && string.Equals(Text, keyword, System.StringComparison.OrdinalIgnoreCase);

        public string Describe()
            => Kind == TokenKind.End ? "the end of the expression"
            : Kind == TokenKind.Text ? $"{Text} at position {Position}"
            : $"'{Text}' at position {Position}";
    }

    internal static class Lexer
    {
        // One token, after optional white space: a field name (letters, digits and _, dot-separated parts,
        // not starting with a digit), a 'text' constant (a quote inside written twice), a number (optional
        // '-', digits, optional fraction; not run on into letters), an operator, or ( ) ,
        private static readonly Regex TokenPattern = new Regex(
            @"\G\s*(?:(?<id>[\p{L}_][\p{L}\p{Nd}_]*(?:\.[\p{L}\p{Nd}_]+)*(?![\p{L}\p{Nd}_.]))"
            + @"|(?<text>'(?:[^']|'')*')|(?<num>-?[0-9]+(?:\.[0-9]+)?(?![\p{L}\p{Nd}_.]))"
            + @"|(?<op>==|!=|<>|<=|>=|[=<>])|(?<punct>[(),])|(?<end>\s*$))",
            RegexOptions.CultureInvariant);

        private static readonly Dictionary<string, string> Operators = new()
        {
            ["="] = "eq", ["=="] = "eq", ["!="] = "ne", ["<>"] = "ne", ["<"] = "lt", ["<="] = "le", [">"] = "gt", [">="] = "ge",
        };

        /// <summary>Splits the text into tokens, ending with an End token; false with a message at the first bad character.</summary>
        public static bool TryTokenize(string input, out List<Token> tokens, out string error)
        {
            tokens = new List<Token>();
            error = null;
            int at = 0;
            while (true)
            {
                Match m = TokenPattern.Match(input, at);
                if (!m.Success)
                {
                    while (char.IsWhiteSpace(input[at]))
                    {
                        at++;
                    }

                    int stop = at;
                    while (stop < input.Length && !char.IsWhiteSpace(input[stop]))
                    {
                        stop++;
                    }

                    error = input[at] == '\''
                        ? $"Unterminated text constant starting at position {at + 1}"
                        : $"Unexpected '{input.Substring(at, stop - at)}' at position {at + 1}";
                    return false;
                }

                at = m.Index + m.Length;
                Group g = m.Groups["id"].Success ? m.Groups["id"] : m.Groups["text"].Success ? m.Groups["text"]
                    : m.Groups["num"].Success ? m.Groups["num"] : m.Groups["op"].Success ? m.Groups["op"]
                    : m.Groups["punct"].Success ? m.Groups["punct"] : null;
                if (g == null)
                {
                    tokens.Add(new Token(TokenKind.End, "", "", input.Length + 1));
                    return true;
                }

                (TokenKind kind, string value) = g.Name switch
                {
                    "id" => (TokenKind.Identifier, g.Value),
                    "text" => (TokenKind.Text, g.Value.Substring(1, g.Value.Length - 2).Replace("''", "'")),
                    "num" => (TokenKind.Number, g.Value),
                    "op" => (TokenKind.Operator, Operators[g.Value]),
                    _ => (g.Value == "(" ? TokenKind.LeftParen : g.Value == ")" ? TokenKind.RightParen : TokenKind.Comma, g.Value),
                };
                if (kind == TokenKind.Number)
                {
                    // Normalised, so "007", "-0" or "1.50" give plain SQL numbers.
                    if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number))
                    {
                        error = $"Number out of range at position {g.Index + 1}";
                        return false;
                    }

                    value = number.ToString(CultureInfo.InvariantCulture);
                }

                tokens.Add(new Token(kind, g.Value, value, g.Index + 1));
            }
        }
    }
}
