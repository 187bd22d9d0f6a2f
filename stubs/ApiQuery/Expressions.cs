// Stand-in for ApiQuery.Core.FilterParser (not served by any registry): the parsed filter
// (IExpression), the ValidationContext that maps it to SQL, and the expression nodes.
// Written from the caller, ExecuteQueryRepo.BuildSQlFilter.

using System;
using System.Collections.Generic;
using System.Linq;

namespace ApiQuery.Core.FilterParser
{
    /// <summary>A parsed filter. Validate maps it to SQL; SqlFragment then holds the result.</summary>
    public interface IExpression
    {
        /// <summary>
        /// Looks up every field (all of them, left to right, even after an unknown one) and turns every
        /// text constant into a SQL parameter, then builds SqlFragment. A field for which
        /// lookupFieldSqlEquivalent gives null or blank is unknown: after the walk a NotSupportedException
        /// "Unknown field(s) in filter: a b " is thrown. A lookup that records unknown fields itself and
        /// returns a placeholder (as ExecuteQueryRepo does) sees every field and gets no exception.
        /// </summary>
        void Validate(ValidationContext context);

        /// <summary>The SQL condition built by the last Validate. Throws InvalidOperationException before that.</summary>
        string SqlFragment { get; }
    }

    public sealed class ValidationContext
    {
        private readonly Func<string, string> _lookupFieldSqlEquivalent;
        private readonly Func<string, string> _obtainSqlParameterForConstantText;

        /// <param name="lookupFieldSqlEquivalent">API field name → SQL expression (null or blank: unknown field).</param>
        /// <param name="obtainSqlParameterForConstantText">constant text → name of a new SQL parameter holding it.
        /// A bare name is written as ":name" in the SQL; a name starting with ':' or '@', or "?", is written as given.</param>
        public ValidationContext(Func<string, string> lookupFieldSqlEquivalent, Func<string, string> obtainSqlParameterForConstantText)
        {
            _lookupFieldSqlEquivalent = lookupFieldSqlEquivalent ?? throw new ArgumentNullException(nameof(lookupFieldSqlEquivalent));
            _obtainSqlParameterForConstantText = obtainSqlParameterForConstantText ?? throw new ArgumentNullException(nameof(obtainSqlParameterForConstantText));
        }

        internal List<string> UnknownFields { get; } = new List<string>();

        internal string Field(string name)
        {
            string sql = _lookupFieldSqlEquivalent(name);
            if (string.IsNullOrWhiteSpace(sql))
            {
                UnknownFields.Add(name);
                return "<UNKNOWN " + name + ">";
            }

            return sql;
        }

        internal string Parameter(string text)
        {
            string name = _obtainSqlParameterForConstantText(text);
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("obtainSqlParameterForConstantText gave no parameter name");
            }

            return name.StartsWith(':') || name.StartsWith('@') || name == "?" ? name : ":" + name;
        }
    }

    /// <summary>What FilterParser.TryParse hands out: the root node plus the SQL of the last Validate.</summary>
    internal sealed class FilterExpression : IExpression
    {
        private readonly Node _root;
        private readonly string _source;
        private string _sql;

        public FilterExpression(Node root, string source)
        {
            _root = root;
            _source = source;
        }

        public string SqlFragment => _sql ?? throw new InvalidOperationException("Validate the filter before reading SqlFragment");

        public void Validate(ValidationContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            _sql = null;
            context.UnknownFields.Clear();
            string sql = _root.ToSql(context);
            if (context.UnknownFields.Count > 0)
            {
                throw new NotSupportedException("Unknown field(s) in filter: " + string.Concat(context.UnknownFields.Select(f => f + " ")));
            }

            _sql = sql;
        }

        public override string ToString() => _source;
    }

    internal abstract class Node
    {
        public abstract string ToSql(ValidationContext context);
    }

    internal sealed class FieldNode(string name) : Node
    {
        public override string ToSql(ValidationContext context) => context.Field(name);
    }

    internal sealed class TextNode(string value) : Node
    {
        public override string ToSql(ValidationContext context) => context.Parameter(value);
    }

    /// <summary>Numbers (normalised by the lexer), booleans (1/0) and null: safe to write into SQL as they are.</summary>
    internal sealed class LiteralNode(string sql) : Node
    {
        public static readonly LiteralNode Null = new LiteralNode("null");

        public override string ToSql(ValidationContext context) => sql;
    }

    /// <summary>op is eq, ne, gt, ge, lt or le; the parser allows null only with eq/ne.</summary>
    internal sealed class ComparisonNode(Node left, string op, Node right) : Node
    {
        private static readonly Dictionary<string, string> SqlOperators = new()
        {
            ["eq"] = "=", ["ne"] = "<>", ["gt"] = ">", ["ge"] = ">=", ["lt"] = "<", ["le"] = "<=",
        };

        public override string ToSql(ValidationContext context)
        {
            string leftSql = left.ToSql(context);
            string rightSql = right.ToSql(context);
            if (left == LiteralNode.Null || right == LiteralNode.Null)
            {
                return (right == LiteralNode.Null ? leftSql : rightSql) + (op == "eq" ? " is null" : " is not null");
            }

            return $"{leftSql} {SqlOperators[op]} {rightSql}";
        }
    }

    internal sealed class InNode(Node operand, IReadOnlyList<Node> values) : Node
    {
        public override string ToSql(ValidationContext context)
        {
            string operandSql = operand.ToSql(context);
            return $"{operandSql} in ({string.Join(", ", values.Select(v => v.ToSql(context)))})";
        }
    }

    /// <summary>contains/startswith/endswith: a LIKE against a parameter that carries the wildcards.</summary>
    internal sealed class LikeNode(FieldNode field, string text, bool wildcardBefore, bool wildcardAfter) : Node
    {
        private const char Escape = '!';

        public override string ToSql(ValidationContext context)
        {
            string fieldSql = field.ToSql(context);
            // % and _ are LIKE wildcards and [ opens a character set in SQL Anywhere: all are escaped.
            bool needsEscape = text.IndexOfAny(new[] { '%', '_', '[', Escape }) >= 0;
            string pattern = needsEscape
                ? string.Concat(text.Select(c => c is '%' or '_' or '[' or Escape ? $"{Escape}{c}" : c.ToString()))
                : text;
            string parameter = context.Parameter((wildcardBefore ? "%" : "") + pattern + (wildcardAfter ? "%" : ""));
            return $"{fieldSql} like {parameter}" + (needsEscape ? $" escape '{Escape}'" : "");
        }
    }

    internal sealed class NotNode(Node operand) : Node
    {
        public override string ToSql(ValidationContext context)
            => operand is LogicalNode ? "not " + operand.ToSql(context) : $"not ({operand.ToSql(context)})";
    }

    /// <summary>and/or over two or more operands; always parenthesised, so the fragment can follow "… and".</summary>
    internal sealed class LogicalNode(string op, IReadOnlyList<Node> operands) : Node
    {
        public override string ToSql(ValidationContext context)
            => "(" + string.Join($" {op} ", operands.Select(o => o.ToSql(context))) + ")";
    }
}
