// Replacement for the unavailable TreeLanguage library: prints terms back in the indented syntax (their labels).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Utilities;

namespace TreeLanguage.Core
{
    /// <summary>
    /// Atoms print on one line; compound terms print as a head line with their parts on deeper lines, exactly
    /// as the indented language writes them, so a label compiles back to an equivalent term.
    /// </summary>
    internal static class TermPrinter
    {
        private const string Indent = "  ";

        public static string Label(ILambdaTerm term)
        {
            return string.Join(Environment.NewLine, Lines(term));
        }

        public static string Escape(string value)
        {
            var builder = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '"': builder.Append("\\\""); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '\r': builder.Append("\\r"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        public static string FormatNumber(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        public static string FormatParameters(IReadOnlyList<ParameterElement> parameters)
        {
            return parameters.Count == 1
                ? "[" + parameters[0] + "]"
                : "[{" + string.Join(" ", parameters.Select(p => p.ToString())) + "}]";
        }

        internal static List<string> Head(string head, IEnumerable<List<string>> children)
        {
            var lines = new List<string> { head };
            foreach (var child in children)
                lines.AddRange(child.Select(line => Indent + line));
            return lines;
        }

        internal static List<string> Lines(ILambdaTerm term)
        {
            return LambdaTerm.Read(term,
                str => One("\"" + Escape(str.Value) + "\""),
                num => One(FormatNumber(num.Value)),
                bol => One(bol.Value ? "true" : "false"),
                var => One(var.Name),
                abs => Head(LambdaTerm.GetAbstractionName(abs) + " " + FormatParameters(abs.Parameters), BodyLines(abs.Body)),
                app => new LineReader().Read(app),
                arr => Head("list", arr.Items.Select(Lines)),
                dob => DoBlockLines(dob),
                typ => One("type " + typ.Type),
                pla => One("[…]"),
                sct => StructLines("struct", sct),
                other => One(other.ToString()));
        }

        private static List<string> One(string line) => new List<string> { line };

        internal static List<string> StructLines(string head, IStructTerm structTerm)
        {
            return Head(head, structTerm.Members.Select(member => Head(member.Parameter.ToString(), BodyLines(member.Value))));
        }

        /// <summary>The lines under a head that takes a block (function body, struct member): one group per item.</summary>
        private static IEnumerable<List<string>> BodyLines(ILambdaTerm body)
        {
            return body is IDoBlockTerm block ? ItemGroups(block) : new[] { Lines(body) };
        }

        private static IEnumerable<List<string>> ItemGroups(IDoBlockTerm block)
        {
            foreach (var item in block.FirstItem.Items())
            {
                switch (item)
                {
                    case IRegionStartDoBlockItem start:
                        yield return One("$regionstart " + start.Data);
                        break;
                    case IRegionEndDoBlockItem _:
                        yield return One("$regionend");
                        break;
                    case ITermDoBlockItem termItem:
                        yield return Lines(termItem.Term);
                        var output = termItem.SwitchTerm(
                            none => null,
                            single => FormatParameters(new[] { single.Parameter }),
                            many => FormatParameters(many.Parameters));
                        if (output != null) yield return One("as " + output);
                        break;
                }
            }
        }

        /// <summary>A block of one plain item prints as its term; any other block as a group line "· item" with its other items below.</summary>
        private static List<string> DoBlockLines(IDoBlockTerm block)
        {
            var plain = LambdaTerm.Unwrap(block);
            if (!ReferenceEquals(plain, block)) return Lines(plain);
            var groups = ItemGroups(block).ToList();
            var lines = new List<string> { "· " + groups[0][0] };
            lines.AddRange(groups[0].Skip(1).Select(line => Indent + line));
            foreach (var group in groups.Skip(1))
                lines.AddRange(group.Select(line => Indent + line));
            return lines;
        }

        private sealed class LineReader : ApplicationReader<List<string>>
        {
            private List<string> Op(string head, params ILambdaTerm[] args) => Head(head, args.Select(Lines));

            public override List<string> IsApplication(IVariableTerm function) => null;
            public override List<string> IsInvocation() => throw new InvalidOperationException();
            public override List<string> IsConjunction(IArrayTerm array) => Op("and", array.Items.ToArray());
            public override List<string> IsDisjunction(IArrayTerm array) => Op("or", array.Items.ToArray());
            public override List<string> IsSum(IArrayTerm array) => Op("+", array.Items.ToArray());
            public override List<string> IsProduct(IArrayTerm array) => Op("*", array.Items.ToArray());
            public override List<string> IsSubtract(ILambdaTerm a, ILambdaTerm b) => Op("-", a, b);
            public override List<string> IsDivide(ILambdaTerm a, ILambdaTerm b) => Op("/", a, b);
            public override List<string> IsModulus(ILambdaTerm a, ILambdaTerm b) => Op("%", a, b);
            public override List<string> IsEqual(ILambdaTerm a, ILambdaTerm b) => Op("=", a, b);
            public override List<string> IsNotEqual(ILambdaTerm a, ILambdaTerm b) => Op("<>", a, b);
            public override List<string> IsLessThan(ILambdaTerm a, ILambdaTerm b) => Op("<", a, b);
            public override List<string> IsLessThanOrEqualTo(ILambdaTerm a, ILambdaTerm b) => Op("<=", a, b);
            public override List<string> IsGreaterThan(ILambdaTerm a, ILambdaTerm b) => Op(">", a, b);
            public override List<string> IsGreaterThanOrEqualTo(ILambdaTerm a, ILambdaTerm b) => Op(">=", a, b);
            public override List<string> IsNot(ILambdaTerm a) => Op("not", a);
            public override List<string> IsReturn(ILambdaTerm a) => Op("return", a);
            public override List<string> IsExtract(IStructTerm structTerm) => StructLines("extract", structTerm);
            public override List<string> IsIf(ILambdaTerm condition, ILambdaTerm then, ILambdaTerm otherwise) => Op("if", condition, then, otherwise);

            public new List<string> Read(IApplicationTerm app)
            {
                if (!(app.Function is IVariableTerm function))
                    return Op("invoke", new[] { app.Function }.Concat(app.Arguments).ToArray());
                var recognised = base.Read(app);
                return recognised ?? Op(function.Name, app.Arguments.ToArray());
            }
        }
    }
}
