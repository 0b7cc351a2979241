// Part of the Neo4j server stand-in (see GraphClient.cs): runs the Cypher subset that the library
// and its callers' builders write against the in-memory graph. MATCH with comma-separated paths,
// labels, types and directions; WHERE/AND with AND, OR, NOT, comparisons, IN, properties,
// parameters, literals and pattern predicates; WITH expression AS name, map literals, labels() and
// type(); RETURN [DISTINCT]; ORDER BY; CALL apoc.monitor.kernel(). Anything else is refused by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace Neo4jClient
{
    internal class CypherRunner
    {
        private readonly Graph _graph;
        private readonly IReadOnlyDictionary<string, object> _parameters;
        private List<Token> _tokens;
        private int _position;
        private string _text;
        private HashSet<string> _scope = new();

        public CypherRunner(Graph graph, IReadOnlyDictionary<string, object> parameters)
        {
            _graph = graph;
            _parameters = parameters;
        }

        private record Token(string Kind, string Text, object Value, int Start, int End);

        private record NodePattern(string Variable, string[] Labels);

        private record RelationshipPattern(string Variable, string[] Types, int Direction);

        private record PathPattern(List<NodePattern> Nodes, List<RelationshipPattern> Relationships);

        /// <summary>
        /// The values of the returned column, or the procedure's rows as maps for a query that
        /// ends with CALL.
        /// </summary>
        public List<object> Run(string text)
        {
            _text = text;
            _tokens = Lex(text);
            _position = 0;
            List<Row> rows = new() { new Row() };

            while (Peek().Kind != "end")
            {
                var keyword = Next().Text.ToUpperInvariant();
                switch (keyword)
                {
                    case "MATCH":
                        rows = Match(rows);
                        break;
                    case "WITH":
                        // After WITH, only expressions and a WHERE are read here. DISTINCT, ORDER
                        // BY, SKIP and LIMIT after WITH fail, though Neo4j accepts them.
                        rows = Project(rows, false, out _);
                        rows = Filter(rows);
                        break;
                    case "CALL":
                        rows = Call(rows);
                        if (Peek().Kind == "end")
                        {
                            return rows.Cast<object>().ToList();
                        }
                        break;
                    case "RETURN":
                        return Return(rows);
                    default:
                        throw new NotSupportedException($"The graph stand-in does not support the clause {keyword}.");
                }
            }

            // A query that ends without RETURN or a final CALL gives an empty list here, whereas
            // Neo4j rejects a query that ends with MATCH or WITH.
            return new List<object>();
        }

        private List<Row> Match(List<Row> rows)
        {
            var paths = new List<PathPattern> { ParsePath() };
            while (Accept(","))
            {
                paths.Add(ParsePath());
            }

            _scope.UnionWith(paths.SelectMany(Variables));
            rows = rows.SelectMany(row => MatchPaths(paths, 0, row, new List<Relationship>())).ToList();

            return Filter(rows);
        }

        private List<Row> Filter(List<Row> rows)
        {
            if (!AcceptKeyword("WHERE"))
            {
                if (PeekKeyword("AND"))
                {
                    throw new InvalidOperationException("AND must follow a WHERE condition.");
                }

                return rows;
            }

            var condition = ParseOr();

            return rows.Where(row => condition(row) is true).ToList();
        }

        private List<Row> Call(List<Row> rows)
        {
            var start = Peek().Start;
            while (Peek().Text != "(" && Peek().Kind != "end")
            {
                Next();
            }

            var procedure = _text[start..Peek().Start].Trim();
            Expect("(");
            Expect(")");
            // Only apoc.monitor.kernel is known here, and its kernelVersion and storeId are fixed
            // texts rather than the database's own; Neo4j runs any installed procedure.
            if (procedure != "apoc.monitor.kernel")
            {
                throw new NotSupportedException($"The graph stand-in has no procedure {procedure}.");
            }

            var kernel = new Row
            {
                ["kernelVersion"] = "in-memory graph stand-in",
                ["storeId"] = "graph.json",
                ["readOnly"] = false,
                ["nodes"] = (long)_graph.Nodes.Count,
                ["relationships"] = (long)_graph.Relationships.Count
            };

            // The procedure's columns are added to every incoming row, and a YIELD after the call
            // is refused as an unknown clause, whereas Neo4j requires YIELD when more clauses
            // follow a CALL.
            return rows.Select(row => new Row(row.Concat(kernel))).ToList();
        }

        private List<object> Return(List<Row> rows)
        {
            var distinct = AcceptKeyword("DISTINCT");
            var outer = _scope;
            rows = Project(rows, true, out var column);
            var columns = _scope;

            var projected = rows.Select(row => row["\0"] as Row).ToList();
            if (distinct)
            {
                var seen = new HashSet<string>();
                rows = rows.Where((row, i) => seen.Add(Key(projected[i]))).ToList();
            }

            if (AcceptKeyword("ORDER"))
            {
                ExpectKeyword("BY");
                IOrderedEnumerable<Row> ordered = null;
                do
                {
                    // A projected expression is ordered by its column; after DISTINCT nothing else
                    // is in scope.
                    var start = _position;
                    _scope = columns.Union(outer).ToHashSet();
                    var key = ParseOr();
                    var text = _text[_tokens[start].Start.._tokens[_position - 1].End];
                    if (columns.Contains(text))
                    {
                        key = row => ((Row)row["\0"])[text];
                    }
                    else if (distinct)
                    {
                        (_scope, _position) = (columns, start);
                        key = ParseOr();
                    }

                    var descending = AcceptKeyword("DESC") || AcceptKeyword("DESCENDING");
                    if (!descending)
                    {
                        AcceptKeyword("ASC");
                        AcceptKeyword("ASCENDING");
                    }

                    var comparer = Comparer<object>.Create(CompareForOrder);
                    ordered = ordered == null
                        ? descending ? rows.OrderByDescending(key, comparer) : rows.OrderBy(key, comparer)
                        : descending ? ordered.ThenByDescending(key, comparer) : ordered.ThenBy(key, comparer);
                }
                while (Accept(","));

                rows = ordered.ToList();
            }

            // SKIP and LIMIT after RETURN are refused here, though Neo4j accepts them.
            if (Peek().Kind != "end")
            {
                throw new NotSupportedException($"The graph stand-in does not support {Peek().Text} after RETURN.");
            }

            // Only the first returned column's values come back, whereas Neo4j returns every
            // column.
            return rows.Select(row => ((Row)row["\0"])[column]).ToList();
        }

        /// <summary>
        /// Evaluates "expression [AS name], ..." for each row; the new rows hold the projected
        /// names, the variables they came from for ORDER BY, and the projection itself under "\0".
        /// </summary>
        private List<Row> Project(List<Row> rows, bool keepOuter, out string firstColumn)
        {
            var items = new List<(string Name, Func<Row, object> Value)>();
            do
            {
                var start = Peek().Start;
                var value = ParseOr();
                // An unaliased expression is named by its own text, in WITH as well, where Neo4j
                // requires AS for anything other than a plain variable.
                var name = AcceptKeyword("AS") ? ExpectIdentifier() : _text[start.._tokens[_position - 1].End];
                items.Add((name, value));
            }
            while (Accept(","));

            firstColumn = items[0].Name;
            _scope = items.Select(i => i.Name).ToHashSet();

            return rows.Select(row =>
            {
                var projection = items.ToDictionary(i => i.Name, i => i.Value(row));
                var result = keepOuter ? new Row(row) : new Row();
                foreach (var (key, value) in projection)
                {
                    result[key] = value;
                }

                result["\0"] = projection;

                return result;
            }).ToList();
        }

        private IEnumerable<string> Variables(PathPattern path)
        {
            return path.Nodes.Select(n => n.Variable)
                .Concat(path.Relationships.Select(r => r.Variable))
                .Where(v => v != null);
        }

        private IEnumerable<Row> MatchPaths(List<PathPattern> paths, int index, Row row, List<Relationship> used)
        {
            if (index == paths.Count)
            {
                return new[] { row };
            }

            return MatchPath(paths[index], row, used)
                .SelectMany(match => MatchPaths(paths, index + 1, match.Row, match.Used));
        }

        private IEnumerable<(Row Row, List<Relationship> Used)> MatchPath(PathPattern path, Row row, List<Relationship> used)
        {
            var first = path.Nodes[0];
            var candidates = first.Variable != null && row.TryGetValue(first.Variable, out var bound)
                ? new List<Node> { bound as Node }
                : _graph.Nodes;

            foreach (var node in candidates.Where(n => n != null && first.Labels.All(n.Labels.Contains)))
            {
                var extended = Bind(row, first.Variable, node);
                foreach (var match in MatchSteps(path, 0, node, extended, used))
                {
                    yield return match;
                }
            }
        }

        private IEnumerable<(Row, List<Relationship>)> MatchSteps(
            PathPattern path, int step, Node current, Row row, List<Relationship> used)
        {
            if (step == path.Relationships.Count)
            {
                yield return (row, used);
                yield break;
            }

            var relationship = path.Relationships[step];
            var next = path.Nodes[step + 1];
            foreach (var candidate in _graph.Relationships)
            {
                if (used.Contains(candidate) ||
                    relationship.Types.Length > 0 && !relationship.Types.Contains(candidate.Type))
                {
                    continue;
                }

                var ends = new List<Node>();
                if (relationship.Direction >= 0 && candidate.Start == current)
                {
                    ends.Add(candidate.End);
                }

                if (relationship.Direction <= 0 && candidate.End == current)
                {
                    ends.Add(candidate.Start);
                }

                foreach (var end in ends.Where(n => next.Labels.All(n.Labels.Contains)))
                {
                    var extended = Bind(Bind(row, relationship.Variable, candidate), next.Variable, end);
                    if (extended == null)
                    {
                        continue;
                    }

                    foreach (var match in MatchSteps(path, step + 1, end, extended, used.Append(candidate).ToList()))
                    {
                        yield return match;
                    }
                }
            }
        }

        /// <summary>
        /// The row with the variable bound to the value, or null where it is bound to another.
        /// </summary>
        private static Row Bind(Row row, string variable, object value)
        {
            if (row == null || variable == null)
            {
                return row;
            }

            if (row.TryGetValue(variable, out var bound))
            {
                return bound == value ? row : null;
            }

            return new Row(row) { [variable] = value };
        }

        private PathPattern ParsePath()
        {
            var path = new PathPattern(new List<NodePattern> { ParseNode() }, new List<RelationshipPattern>());
            while (Peek().Text == "-" || Peek().Text == "<" && _tokens[_position + 1].Text == "-")
            {
                var incoming = Accept("<");
                Expect("-");
                string variable = null;
                var types = new List<string>();
                if (Accept("["))
                {
                    variable = Peek().Kind == "identifier" ? ExpectIdentifier() : null;
                    if (Accept(":"))
                    {
                        do
                        {
                            types.Add(ExpectIdentifier());
                        }
                        while (Accept("|"));
                    }

                    // Variable-length patterns such as [*1..3] and property maps inside a
                    // relationship are refused here, though Neo4j accepts them.
                    Expect("]");
                }

                Expect("-");
                var outgoing = Accept(">");
                path.Relationships.Add(new RelationshipPattern(
                    variable, types.ToArray(), outgoing ? 1 : incoming ? -1 : 0));
                path.Nodes.Add(ParseNode());
            }

            return path;
        }

        private NodePattern ParseNode()
        {
            Expect("(");
            var variable = Peek().Kind == "identifier" ? ExpectIdentifier() : null;
            var labels = new List<string>();
            while (Accept(":"))
            {
                labels.Add(ExpectIdentifier());
            }

            // Node property maps such as (n {name: 'x'}) are refused here, though Neo4j accepts
            // them.
            Expect(")");

            return new NodePattern(variable, labels.ToArray());
        }

        private Func<Row, object> ParseOr() => ParseLogical("OR", ParseAnd, true);

        private Func<Row, object> ParseAnd() => ParseLogical("AND", ParseNot, false);

        /// <summary>
        /// Operands joined by OR, which one true decides, or by AND, which one false decides; else
        /// a null operand gives null.
        /// </summary>
        private Func<Row, object> ParseLogical(string keyword, Func<Func<Row, object>> parseOperand, bool decisive)
        {
            var left = parseOperand();
            while (AcceptKeyword(keyword))
            {
                var (l, r) = (left, parseOperand());
                left = row =>
                {
                    var (first, second) = (l(row), r(row));

                    return Equals(first, decisive) || Equals(second, decisive) ? decisive
                        : first == null || second == null ? null
                        : !decisive;
                };
            }

            return left;
        }

        private Func<Row, object> ParseNot()
        {
            if (AcceptKeyword("NOT"))
            {
                var operand = ParseNot();

                return row => operand(row) is bool value ? !value : null;
            }

            return ParseComparison();
        }

        private Func<Row, object> ParseComparison()
        {
            var left = ParsePostfix();
            var op = Peek().Text.ToUpperInvariant();
            // No arithmetic or string operators such as +, -, STARTS WITH or CONTAINS are parsed,
            // so a query using them is refused, whereas Neo4j supports them.
            if (op is "=" or "<>" or "<" or ">" or "<=" or ">=" or "IN")
            {
                Next();
                var right = ParsePostfix();

                return op switch
                {
                    "=" => row => AreEqual(left(row), right(row)),
                    "<>" => row => AreEqual(left(row), right(row)) is bool equal ? !equal : null,
                    "IN" => row => IsIn(left(row), right(row)),
                    _ => row => Compare(left(row), right(row)) is int c
                        ? op switch { "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 }
                        : null
                };
            }

            return left;
        }

        private Func<Row, object> ParsePostfix()
        {
            var value = ParsePrimary();
            while (Accept("."))
            {
                var (owner, key) = (value, ExpectIdentifier());
                value = row => owner(row) switch
                {
                    Node n => n.Properties.GetValueOrDefault(key),
                    Relationship r => r.Properties.GetValueOrDefault(key),
                    Row map => map.GetValueOrDefault(key),
                    null => null,
                    var other => throw new InvalidOperationException($"{other} has no property {key}.")
                };
            }

            return value;
        }

        private Func<Row, object> ParsePrimary()
        {
            var token = Next();
            switch (token.Kind)
            {
                case "number":
                case "string":
                    return _ => token.Value;
                case "parameter":
                    if (!_parameters.TryGetValue((string)token.Value, out var parameter))
                    {
                        throw new InvalidOperationException($"Expected parameter(s): {token.Value}");
                    }

                    var value = Graph.FromJson(parameter == null ? null : JToken.FromObject(parameter));

                    return _ => value;
            }

            switch (token.Text)
            {
                case "(":
                    var start = --_position;
                    if (TryParsePatternPredicate(out var predicate))
                    {
                        return predicate;
                    }

                    _position = start + 1;
                    var inner = ParseOr();
                    Expect(")");

                    return inner;
                case "{":
                    var entries = new List<(string Key, Func<Row, object> Value)>();
                    if (!Accept("}"))
                    {
                        do
                        {
                            var key = ExpectIdentifier();
                            Expect(":");
                            entries.Add((key, ParseOr()));
                        }
                        while (Accept(","));

                        Expect("}");
                    }

                    return row => entries.ToDictionary(e => e.Key, e => e.Value(row));
                case "[":
                    var items = new List<Func<Row, object>>();
                    if (!Accept("]"))
                    {
                        do
                        {
                            items.Add(ParseOr());
                        }
                        while (Accept(","));

                        Expect("]");
                    }

                    return row => items.Select(i => i(row)).ToList();
            }

            if (token.Kind != "identifier")
            {
                throw new InvalidOperationException($"Invalid input '{token.Text}' at position {token.Start}.");
            }

            switch (token.Text.ToLowerInvariant())
            {
                case "true":
                    return _ => true;
                case "false":
                    return _ => false;
                case "null":
                    return _ => null;
            }

            if (Accept("("))
            {
                var argument = ParseOr();
                Expect(")");

                // Only labels() and type() exist here; other functions, including aggregations
                // such as count(), throw, though Neo4j has them.
                return token.Text.ToLowerInvariant() switch
                {
                    "labels" => row => (argument(row) as Node)?.Labels.OrderBy(l => l).Cast<object>().ToList(),
                    "type" => row => (argument(row) as Relationship)?.Type,
                    _ => throw new NotSupportedException($"The graph stand-in has no function {token.Text}.")
                };
            }

            if (!_scope.Contains(token.Text))
            {
                throw new InvalidOperationException($"Variable `{token.Text}` not defined.");
            }

            return row => row[token.Text];
        }

        /// <summary>
        /// A path used as a condition: true where the row's nodes are joined that way. As in
        /// Neo4j, it may not bring in a new variable.
        /// </summary>
        private bool TryParsePatternPredicate(out Func<Row, object> predicate)
        {
            predicate = null;
            var start = _position;
            try
            {
                ParseNode();
            }
            catch (InvalidOperationException)
            {
                _position = start;

                return false;
            }

            var isPath = Peek().Text == "-" || Peek().Text == "<" && _tokens[_position + 1].Text == "-";
            _position = start;
            if (!isPath)
            {
                return false;
            }

            var path = ParsePath();
            var introduced = Variables(path).FirstOrDefault(v => !_scope.Contains(v));
            if (introduced != null)
            {
                throw new InvalidOperationException(
                    $"PatternExpressions are not allowed to introduce new variables: '{introduced}'.");
            }

            predicate = row => MatchPath(path, row, new List<Relationship>()).Any();

            return true;
        }

        private static object AreEqual(object left, object right)
        {
            if (left == null || right == null)
            {
                return null;
            }

            if (left is List<object> l && right is List<object> r)
            {
                // A null inside two equal-length lists makes the result false here, whereas in
                // Neo4j [1, null] = [1, null] is null.
                return l.Count == r.Count && l.Zip(r).All(p => AreEqual(p.First, p.Second) is true);
            }

            // Two maps are equal only when they are the same object here, so {a: 1} = {a: 1} is
            // false, whereas Neo4j compares maps by value.
            return IsNumber(left) && IsNumber(right)
                ? Convert.ToDouble(left) == Convert.ToDouble(right)
                : left is Node or Relationship ? ReferenceEquals(left, right) : Equals(left, right);
        }

        private static object IsIn(object value, object list)
        {
            if (list is not List<object> items)
            {
                return list == null ? null : throw new InvalidOperationException("IN needs a list.");
            }

            var results = items.Select(item => AreEqual(value, item)).ToList();

            // For an empty list with a null value, results is empty and value is null, so null IN
            // [] gives null here, whereas Neo4j gives false.
            return results.Contains(true) ? true : value == null || results.Contains(null) ? null : false;
        }

        private static int? Compare(object left, object right)
        {
            if (IsNumber(left) && IsNumber(right))
            {
                // Two integers are compared as doubles here, so integers above 2^53 can compare as
                // equal, whereas Neo4j compares integers exactly.
                return Convert.ToDouble(left).CompareTo(Convert.ToDouble(right));
            }

            return left is string l && right is string r ? string.CompareOrdinal(l, r) : null;
        }

        /// <summary>
        /// ORDER BY's order: numbers, then strings, then the rest; null last.
        /// </summary>
        private static int CompareForOrder(object left, object right)
        {
            static int Rank(object v) => v == null ? 3 : IsNumber(v) ? 0 : v is string ? 1 : 2;

            return Compare(left, right) ?? Rank(left).CompareTo(Rank(right));
        }

        private static bool IsNumber(object value) => value is long or double;

        private static string Key(object value)
        {
            return value switch
            {
                null => "null",
                Node n => "node:" + n.Id,
                Relationship r => "relationship:" + r.GetHashCode(),
                string s => "string:" + s,
                long or double => "number:" + Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture),
                List<object> list => "[" + string.Join(",", list.Select(Key)) + "]",
                Row map => "{" + string.Join(",", map.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + Key(p.Value))) + "}",
                _ => value.GetType().Name + ":" + value
            };
        }

        private Token Peek() => _tokens[_position];

        private Token Next() => _tokens[Math.Min(_position++, _tokens.Count - 1)];

        private bool Accept(string text)
        {
            if (Peek().Kind == "string" || Peek().Text != text)
            {
                return false;
            }

            _position++;

            return true;
        }

        private void Expect(string text)
        {
            if (!Accept(text))
            {
                throw new InvalidOperationException($"Invalid input '{Peek().Text}' at position {Peek().Start}: expected '{text}'.");
            }
        }

        private bool PeekKeyword(string keyword) =>
            Peek().Kind == "identifier" && Peek().Text.Equals(keyword, StringComparison.OrdinalIgnoreCase);

        private bool AcceptKeyword(string keyword)
        {
            if (!PeekKeyword(keyword))
            {
                return false;
            }

            _position++;

            return true;
        }

        private void ExpectKeyword(string keyword)
        {
            if (!AcceptKeyword(keyword))
            {
                throw new InvalidOperationException($"Invalid input '{Peek().Text}' at position {Peek().Start}: expected {keyword}.");
            }
        }

        private string ExpectIdentifier()
        {
            if (Peek().Kind != "identifier")
            {
                throw new InvalidOperationException($"Invalid input '{Peek().Text}' at position {Peek().Start}: expected a name.");
            }

            return Next().Text;
        }

        private static List<Token> Lex(string text)
        {
            var tokens = new List<Token>();
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                var start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                    {
                        i++;
                    }

                    var word = text[start..i];
                    tokens.Add(c == '$'
                        ? new Token("parameter", word, word[1..], start, i)
                        : new Token("identifier", word, word, start, i));
                }
                else if (char.IsDigit(c))
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                    {
                        i++;
                    }

                    var number = text[start..i];
                    tokens.Add(new Token("number", number, number.Contains('.')
                        ? double.Parse(number, CultureInfo.InvariantCulture)
                        : long.Parse(number, CultureInfo.InvariantCulture), start, i));
                }
                else if (c is '\'' or '"')
                {
                    var value = new System.Text.StringBuilder();
                    for (i++; i < text.Length && text[i] != c; i++)
                    {
                        value.Append(text[i] == '\\' ? text[++i] switch { 'n' => '\n', 't' => '\t', var e => e } : text[i]);
                    }

                    if (i++ >= text.Length)
                    {
                        throw new InvalidOperationException($"Unterminated string at position {start}.");
                    }

                    tokens.Add(new Token("string", text[start..i], value.ToString(), start, i));
                }
                else
                {
                    // A backtick becomes a one-character symbol, so backtick-quoted names are
                    // refused where a name is expected, though Neo4j accepts them.
                    var two = i + 1 < text.Length ? text.Substring(i, 2) : null;
                    var symbol = two is "<>" or "<=" or ">=" ? two : c.ToString();
                    i += symbol.Length;
                    tokens.Add(new Token("symbol", symbol, null, start, i));
                }
            }

            tokens.Add(new Token("end", "end of input", null, text.Length, text.Length));

            return tokens;
        }
    }
}
