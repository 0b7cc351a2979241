// Stand-in for Neo4jClient's fluent Cypher query, which no registry here serves: it writes the
// query text one clause a line, with lambdas turned into Cypher and their values into parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Neo4jClient.Cypher
{
    public interface ICypherResultItem
    {
        T As<T>();
    }

    public interface ICypherFluentQuery
    {
        ICypherFluentQuery Read { get; }

        CypherQuery Query { get; }

        ICypherFluentQuery Match(params string[] patterns);

        ICypherFluentQuery Where(string text);

        ICypherFluentQuery Where<T1>(Expression<Func<T1, bool>> expression);

        ICypherFluentQuery Where<T1, T2>(Expression<Func<T1, T2, bool>> expression);

        ICypherFluentQuery AndWhere(string text);

        ICypherFluentQuery AndWhere<T1>(Expression<Func<T1, bool>> expression);

        ICypherFluentQuery With(string text);

        ICypherFluentQuery WithParam(string key, object value);

        ICypherFluentQuery Call(string text);

        ICypherFluentQuery<TResult> ReturnDistinct<TResult>(string identity);

        ICypherFluentQuery<TResult> ReturnDistinct<TResult>(Expression<Func<ICypherResultItem, TResult>> expression);

        Task ExecuteWithoutResultsAsync();
    }

    public interface ICypherFluentQuery<TResult> : ICypherFluentQuery
    {
        Task<IEnumerable<TResult>> ResultsAsync { get; }

        ICypherFluentQuery<TResult> OrderBy(params string[] properties);
    }

    public class CypherQuery
    {
        public CypherQuery(string queryText, IReadOnlyDictionary<string, object> queryParameters)
        {
            QueryText = queryText;
            QueryParameters = queryParameters;
        }

        public string QueryText { get; }

        public IReadOnlyDictionary<string, object> QueryParameters { get; }

        /// <summary>
        /// The text with each parameter written in as a literal.
        /// </summary>
        public string DebugQueryText => Regex.Replace(
            QueryText,
            @"\$(\w+)",
            m => QueryParameters.TryGetValue(m.Groups[1].Value, out var value)
                ? JsonConvert.SerializeObject(value)
                : m.Value);
    }

    /// <summary>
    /// Each call returns a new query and leaves the one it was called on as it was.
    /// </summary>
    public class CypherFluentQuery : ICypherFluentQuery
    {
        protected readonly GraphClient Client;
        protected readonly IReadOnlyList<string> Clauses;
        protected readonly IReadOnlyDictionary<string, object> Parameters;

        internal CypherFluentQuery(
            GraphClient client,
            IReadOnlyList<string> clauses = null,
            IReadOnlyDictionary<string, object> parameters = null)
        {
            Client = client;
            Clauses = clauses ?? Array.Empty<string>();
            Parameters = parameters ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// In this stub, Read returns this same query unchanged, whereas Neo4jClient's Read gives a
        /// query marked to run as a read.
        /// </summary>
        public ICypherFluentQuery Read => this;

        public CypherQuery Query => new(string.Join(Environment.NewLine, Clauses), Parameters);

        public ICypherFluentQuery Match(params string[] patterns) => Add("MATCH " + string.Join(", ", patterns));

        public ICypherFluentQuery Where(string text) => Add("WHERE " + text);

        public ICypherFluentQuery Where<T1>(Expression<Func<T1, bool>> expression) => Add("WHERE", expression);

        public ICypherFluentQuery Where<T1, T2>(Expression<Func<T1, T2, bool>> expression) => Add("WHERE", expression);

        public ICypherFluentQuery AndWhere(string text) => Add("AND " + text);

        public ICypherFluentQuery AndWhere<T1>(Expression<Func<T1, bool>> expression) => Add("AND", expression);

        public ICypherFluentQuery With(string text) => Add("WITH " + text);

        /// <summary>
        /// Throws ArgumentException when the query has a parameter of that name already.
        /// </summary>
        public ICypherFluentQuery WithParam(string key, object value) =>
            new CypherFluentQuery(Client, Clauses, new Dictionary<string, object>(Parameters) { { key, value } });

        public ICypherFluentQuery Call(string text) => Add("CALL " + text);

        public ICypherFluentQuery<TResult> ReturnDistinct<TResult>(string identity) =>
            new CypherFluentQuery<TResult>(Client, Clauses.Append("RETURN DISTINCT " + identity).ToList(), Parameters);

        /// <summary>
        /// Here only the lambda's parameter name becomes the returned column, so its body is
        /// ignored. Neo4jClient translates the body, so an anonymous type there returns several
        /// columns.
        /// </summary>
        public ICypherFluentQuery<TResult> ReturnDistinct<TResult>(Expression<Func<ICypherResultItem, TResult>> expression) =>
            ReturnDistinct<TResult>(expression.Parameters[0].Name);

        public Task ExecuteWithoutResultsAsync() => Client.RunAsync(Query);

        protected CypherFluentQuery Add(string clause) => new(Client, Clauses.Append(clause).ToList(), Parameters);

        private CypherFluentQuery Add(string keyword, LambdaExpression expression)
        {
            var parameters = new Dictionary<string, object>(Parameters);
            var text = new ExpressionWriter(parameters, Client.JsonContractResolver).Write(expression.Body);

            return new CypherFluentQuery(Client, Clauses.Append($"{keyword} {text}").ToList(), parameters);
        }
    }

    public class CypherFluentQuery<TResult> : CypherFluentQuery, ICypherFluentQuery<TResult>
    {
        internal CypherFluentQuery(GraphClient client, IReadOnlyList<string> clauses, IReadOnlyDictionary<string, object> parameters)
            : base(client, clauses, parameters)
        {
        }

        public Task<IEnumerable<TResult>> ResultsAsync => Client.ResultsAsync<TResult>(Query);

        public ICypherFluentQuery<TResult> OrderBy(params string[] properties) =>
            new CypherFluentQuery<TResult>(Client, Clauses.Append("ORDER BY " + string.Join(", ", properties)).ToList(), Parameters);
    }

    /// <summary>
    /// A lambda as Cypher: its parameters are the aliases, members are named as the contract
    /// resolver names them, and every part that does not depend on a parameter becomes a query
    /// parameter.
    /// </summary>
    internal class ExpressionWriter
    {
        private static readonly Dictionary<ExpressionType, string> Operators = new()
        {
            [ExpressionType.Equal] = "=",
            [ExpressionType.NotEqual] = "<>",
            [ExpressionType.LessThan] = "<",
            [ExpressionType.LessThanOrEqual] = "<=",
            [ExpressionType.GreaterThan] = ">",
            [ExpressionType.GreaterThanOrEqual] = ">=",
            [ExpressionType.AndAlso] = "AND",
            [ExpressionType.OrElse] = "OR"
        };

        private readonly Dictionary<string, object> _parameters;
        private readonly IContractResolver _resolver;

        public ExpressionWriter(Dictionary<string, object> parameters, IContractResolver resolver)
        {
            _parameters = parameters;
            _resolver = resolver;
        }

        public string Write(Expression expression)
        {
            if (!new ParameterFinder().Finds(expression))
            {
                var name = "p" + _parameters.Count;
                _parameters[name] = Expression.Lambda(expression).Compile().DynamicInvoke();

                return "$" + name;
            }

            switch (expression)
            {
                case ParameterExpression parameter:
                    return parameter.Name;
                case UnaryExpression { NodeType: ExpressionType.Not } not:
                    return $"NOT {Write(not.Operand)}";
                case UnaryExpression { NodeType: ExpressionType.Convert } convert:
                    return Write(convert.Operand);
                case BinaryExpression binary when Operators.TryGetValue(binary.NodeType, out var op):
                    return $"({Write(binary.Left)} {op} {Write(binary.Right)})";
                case MethodCallExpression { Method.Name: "Contains" } call:
                    var list = call.Object ?? call.Arguments[0];
                    return $"({Write(call.Arguments.Last())} IN {Write(list)})";
                case MemberExpression member:
                    return $"{Write(member.Expression)}.{GetPropertyName(member)}";
                default:
                    throw new NotSupportedException($"The expression {expression} can't be written as Cypher.");
            }
        }

        private string GetPropertyName(MemberExpression member)
        {
            var owner = member.Expression;
            while (owner is UnaryExpression { NodeType: ExpressionType.Convert } convert)
            {
                owner = convert.Operand;
            }

            var contract = _resolver.ResolveContract(owner.Type) as JsonObjectContract;

            return contract?.Properties.FirstOrDefault(p => p.UnderlyingName == member.Member.Name)?.PropertyName
                   ?? member.Member.Name;
        }

        private class ParameterFinder : ExpressionVisitor
        {
            private bool _found;

            public bool Finds(Expression expression)
            {
                Visit(expression);

                return _found;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                _found = true;

                return node;
            }
        }
    }
}
