// Stand-in for ApiQuery.Core.FilterParser (not served by any registry): OrderParser and OrderFragment,
// written from their one caller, ExecuteQueryRepo.BuildSQlOrderby.
//
//   order := item { "," item }
//   item  := field [ "asc" | "desc" ]        (case-insensitive; asc is the default)
// Fields are API field names (letters, digits, _ and .); the caller maps them to columns itself.

using System.Collections.Generic;

namespace ApiQuery.Core.FilterParser
{
    public sealed class OrderFragment
    {
        public OrderFragment(string field, bool desc)
        {
            Field = field;
            Desc = desc;
        }

        /// <summary>The API field name as written.</summary>
        public string Field { get; }

        /// <summary>True for descending order.</summary>
        public bool Desc { get; }
    }

    public static class OrderParser
    {
        /// <summary>
        /// Parses "field1 desc, field2" into its fragments, in the order written. Blank text gives no
        /// fragments. Returns false with a message for anything else that does not fit the grammar.
        /// </summary>
        public static bool TryParse(string order, out OrderFragment[] fragments, out string error)
        {
            fragments = null;
            error = null;
            if (string.IsNullOrWhiteSpace(order))
            {
                fragments = new OrderFragment[0];
                return true;
            }

            if (!Lexer.TryTokenize(order, out List<Token> tokens, out error))
            {
                return false;
            }

            var result = new List<OrderFragment>();
            int i = 0;
            while (true)
            {
                Token field = tokens[i];
                if (field.Kind != TokenKind.Identifier)
                {
                    error = $"Expected a field name but found {field.Describe()}";
                    return false;
                }

                i++;
                bool desc = false;
                if (tokens[i].IsKeyword("asc") || tokens[i].IsKeyword("desc"))
                {
                    desc = tokens[i].IsKeyword("desc");
                    i++;
                }

                result.Add(new OrderFragment(field.Text, desc));

                if (tokens[i].Kind == TokenKind.End)
                {
                    break;
                }

                if (tokens[i].Kind != TokenKind.Comma)
                {
                    error = $"Expected ',', asc, desc or the end of the order but found {tokens[i].Describe()}";
                    return false;
                }

                i++;
            }

            fragments = result.ToArray();
            return true;
        }
    }
}
