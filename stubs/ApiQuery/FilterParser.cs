// Stand-in for ApiQuery.Core.FilterParser (not served by any registry): FilterParser, an OData-like
// filter parser, written from its one caller, ExecuteQueryRepo.BuildSQlFilter.
//
//   filter     := or
//   or         := and { "or" and }
//   and        := unary { "and" unary }
//   unary      := "not" unary | primary
//   primary    := "(" or ")"
//               | ("contains" | "startswith" | "endswith") "(" field "," text ")"
//               | operand "in" "(" value { "," value } ")"
//               | operand compare operand
//   compare    := eq | ne | gt | ge | lt | le | = | == | != | <> | > | >= | < | <=
//   operand    := field | value | null            (null only with eq/ne: "is null"/"is not null")
//   value      := 'text' | number | true | false
// Keywords are case-insensitive. Fields are API field names (letters, digits, _ and .).

using System;
using System.Collections.Generic;

namespace ApiQuery.Core.FilterParser
{
    public static class FilterParser
    {
        public static bool TryParse(string filter, out IExpression expression, out string error)
        {
            expression = null;
            if (string.IsNullOrWhiteSpace(filter))
            {
                error = "The filter is empty";
                return false;
            }

            if (!Lexer.TryTokenize(filter, out List<Token> tokens, out error))
            {
                return false;
            }

            try
            {
                var parser = new Parser(tokens);
                Node root = parser.ParseOr();
                parser.Expect(TokenKind.End, "the end of the filter");
                expression = new FilterExpression(root, filter);
                error = null;
                return true;
            }
            catch (ParseException e)
            {
                error = e.Message;
                return false;
            }
        }

        private sealed class ParseException : Exception
        {
            public ParseException(string message) : base(message)
            {
            }
        }

        private sealed class Parser
        {
            private static readonly HashSet<string> Comparisons = new(StringComparer.OrdinalIgnoreCase)
            {
                "eq", "ne", "gt", "ge", "lt", "le",
            };

            private static readonly HashSet<string> Keywords = new(Comparisons, StringComparer.OrdinalIgnoreCase)
            {
                "and", "or", "not", "in",
            };

            private readonly List<Token> _tokens;
            private int _index;

            public Parser(List<Token> tokens) => _tokens = tokens;

            private Token Current => _tokens[_index];

            private Token Next => _tokens[Math.Min(_index + 1, _tokens.Count - 1)];

            public Token Expect(TokenKind kind, string what)
            {
                if (Current.Kind != kind)
                {
                    throw Error($"Expected {what} but found {Current.Describe()}");
                }

                return _tokens[_index++];
            }

            public Node ParseOr() => ParseLogical("or", ParseAnd);

            private Node ParseAnd() => ParseLogical("and", ParseUnary);

            private Node ParseLogical(string keyword, Func<Node> parseOperand)
            {
                var operands = new List<Node> { parseOperand() };
                while (Current.IsKeyword(keyword))
                {
                    _index++;
                    operands.Add(parseOperand());
                }

                return operands.Count == 1 ? operands[0] : new LogicalNode(keyword, operands);
            }

            private Node ParseUnary()
            {
                if (Current.IsKeyword("not"))
                {
                    _index++;
                    return new NotNode(ParseUnary());
                }

                return ParsePrimary();
            }

            private Node ParsePrimary()
            {
                if (Current.Kind == TokenKind.LeftParen)
                {
                    _index++;
                    Node inner = ParseOr();
                    Expect(TokenKind.RightParen, "')'");
                    return inner;
                }

                if (Current.Kind == TokenKind.Identifier && Next.Kind == TokenKind.LeftParen)
                {
                    return ParseFunction();
                }

                Token start = Current;
                Node left = ParseOperand();
                if (Current.IsKeyword("in"))
                {
                    _index++;
                    return ParseIn(left, start);
                }

                Token op = Current;
                string comparison = op.Kind == TokenKind.Operator ? op.Value
                    : op.Kind == TokenKind.Identifier && Comparisons.Contains(op.Text) ? op.Text.ToLowerInvariant()
                    : null;
                if (comparison == null)
                {
                    throw Error($"Expected a comparison operator (eq, ne, gt, ge, lt, le) after '{start.Text}' but found {op.Describe()}");
                }

                _index++;
                Node right = ParseOperand();
                if ((left == LiteralNode.Null || right == LiteralNode.Null) && comparison != "eq" && comparison != "ne")
                {
                    throw Error($"null can only be compared with eq or ne ({op.Describe()})");
                }

                return new ComparisonNode(left, comparison, right);
            }

            private Node ParseFunction()
            {
                Token name = Current;
                string function = name.Text.ToLowerInvariant();
                if (function != "contains" && function != "startswith" && function != "endswith")
                {
                    throw Error($"Unknown function {name.Describe()}; known are contains, startswith and endswith");
                }

                _index += 2;
                Token fieldToken = Current;
                if (!(ParseOperand() is FieldNode field))
                {
                    throw Error($"{function} expects a field as its first argument, not {fieldToken.Describe()}");
                }

                Expect(TokenKind.Comma, "','");
                Token text = Expect(TokenKind.Text, $"a 'text' constant as the second argument of {function}");
                Expect(TokenKind.RightParen, "')'");
                return new LikeNode(field, text.Value, wildcardBefore: function != "startswith", wildcardAfter: function != "endswith");
            }

            private Node ParseIn(Node left, Token start)
            {
                if (left == LiteralNode.Null)
                {
                    throw Error($"null cannot be used with in ({start.Describe()})");
                }

                Expect(TokenKind.LeftParen, "'(' after in");
                var values = new List<Node>();
                while (true)
                {
                    Token valueToken = Current;
                    Node value = ParseOperand();
                    if (value is FieldNode || value == LiteralNode.Null)
                    {
                        throw Error($"Expected a text, number or boolean constant in the in-list but found {valueToken.Describe()}");
                    }

                    values.Add(value);
                    if (Current.Kind != TokenKind.Comma)
                    {
                        break;
                    }

                    _index++;
                }

                Expect(TokenKind.RightParen, "',' or ')' in the in-list");
                return new InNode(left, values);
            }

            private Node ParseOperand()
            {
                Token token = Current;
                switch (token.Kind)
                {
                    case TokenKind.Text:
                        _index++;
                        return new TextNode(token.Value);
                    case TokenKind.Number:
                        _index++;
                        return new LiteralNode(token.Value);
                    case TokenKind.Identifier when token.IsKeyword("null"):
                        _index++;
                        return LiteralNode.Null;
                    case TokenKind.Identifier when token.IsKeyword("true") || token.IsKeyword("false"):
                        _index++;
                        return new LiteralNode(token.IsKeyword("true") ? "1" : "0");
                    case TokenKind.Identifier when !Keywords.Contains(token.Text):
                        _index++;
                        return new FieldNode(token.Text);
                    default:
                        throw Error($"Expected a field or a constant but found {token.Describe()}");
                }
            }

            private static ParseException Error(string message) => new ParseException(message);
        }
    }
}
