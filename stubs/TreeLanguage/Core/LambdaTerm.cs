// Replacement for the unavailable TreeLanguage library: term visitors, do-block walks, regions and the application reader.
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace TreeLanguage.Core
{
    public static class LambdaTerm
    {
        public static R Read<R>(ILambdaTerm term,
            Func<ILiteralTerm<string>, R> str, Func<ILiteralTerm<double>, R> num, Func<ILiteralTerm<bool>, R> bol,
            Func<IVariableTerm, R> var, Func<IAbstractionTerm, R> abs, Func<IApplicationTerm, R> app,
            Func<IArrayTerm, R> arr, Func<IDoBlockTerm, R> dob, Func<ITypeTerm, R> typ,
            Func<IPlaceholderTerm, R> pla, Func<IStructTerm, R> sct, Func<ILambdaTerm, R> other)
        {
            switch (term)
            {
                case ILiteralTerm<string> t: return str(t);
                case ILiteralTerm<double> t: return num(t);
                case ILiteralTerm<bool> t: return bol(t);
                case IVariableTerm t: return var(t);
                case IAbstractionTerm t: return abs(t);
                case IApplicationTerm t: return app(t);
                case IArrayTerm t: return arr(t);
                case IDoBlockTerm t: return dob(t);
                case ITypeTerm t: return typ(t);
                case IPlaceholderTerm t: return pla(t);
                case IStructTerm t: return sct(t);
                default: return other(term);
            }
        }

        /// <summary>A namespaced global splits into its namespace part (with the dot) and its name: "@List." + "Sum".</summary>
        public static R SplitNames<R>(this IVariableTerm variable, Func<string, R> single, Func<string, string, R> split)
        {
            var dot = variable.Name.LastIndexOf('.');
            if (!variable.IsGlobal || dot < 0) return single(variable.Name);
            return split(variable.Name.Substring(0, dot + 1), variable.Name.Substring(dot + 1));
        }

        public static string GetAbstractionName(IAbstractionTerm abstraction)
        {
            return abstraction.IsReader ? "reader" : "function";
        }

        /// <summary>
        /// Throws TypeCheckingException unless the items form a valid block: not empty, at least one term item,
        /// region markers paired and not nested, and no binding item last.
        /// </summary>
        public static void AssertDoBlockItems(ICountable<IDoBlockItem> items)
        {
            if (items.Count == 0) throw new TypeCheckingException("A do block needs at least one item.");
            var inRegion = false;
            foreach (var item in items)
            {
                if (item is IRegionStartDoBlockItem)
                {
                    if (inRegion) throw new TypeCheckingException("Regions cannot be nested.");
                    inRegion = true;
                }
                else if (item is IRegionEndDoBlockItem)
                {
                    if (!inRegion) throw new TypeCheckingException("'$regionend' without '$regionstart'.");
                    inRegion = false;
                }
            }
            if (inRegion) throw new TypeCheckingException("'$regionstart' without '$regionend'.");
            var last = items.OfType<ITermDoBlockItem>().LastOrDefault();
            if (last == null) throw new TypeCheckingException("A do block needs at least one term.");
            if (!(last is INoneDoBlockItem)) throw new TypeCheckingException("The last item of a do block cannot bind a result.");
        }

        /// <summary>The term of a do block holding a single plain item, else the term itself.</summary>
        internal static ILambdaTerm Unwrap(ILambdaTerm term)
        {
            if (term is IDoBlockTerm block && block.FirstItem is INoneDoBlockItem item && !item.Next.HasValue)
                return item.Term;
            return term;
        }
    }

    public static class CodedElementExtensions
    {
        /// <summary>A variable's global name as a maybe (Nothing for a local, whose FullName is null).</summary>
        public static IMaybe<GlobalName> ToMaybe(this GlobalName name)
        {
            return name != null ? Maybe.Just(name) : Maybe.Nothing<GlobalName>();
        }

        public static R ReadCoded<R>(this ICodedElement element, Func<ICodedTopElement, R> top, Func<ILambdaTerm, R> term,
            Func<IDoBlockItem, R> doBlockItem, Func<ParameterElement, R> parameter, Func<IStructMember, R> structMember)
        {
            switch (element)
            {
                case ICodedTopElement e: return top(e);
                case ILambdaTerm e: return term(e);
                case IDoBlockItem e: return doBlockItem(e);
                case ParameterElement e: return parameter(e);
                case IStructMember e: return structMember(e);
                default: throw new ArgumentException("Unknown element.");
            }
        }

        /// <summary>Assignments, other named elements, typed native globals (database entries) and anything else.</summary>
        public static R ReadTop<R>(this ICodedTopElement top, Func<IAssignmentElement, R> assignment, Func<INamedTopElement, R> named,
            Func<ITypedGlobalElement, R> typed, Func<ICodedTopElement, R> other)
        {
            switch (top)
            {
                case IAssignmentElement e: return assignment(e);
                case ITypedGlobalElement e: return typed(e);
                case INamedTopElement e: return named(e);
                default: return other(top);
            }
        }

        public static R SwitchTerm<R>(this ITermDoBlockItem item, Func<INoneDoBlockItem, R> none, Func<ISingleDoBlockItem, R> single, Func<IManyDoBlockItem, R> many)
        {
            switch (item)
            {
                case ISingleDoBlockItem e: return single(e);
                case IManyDoBlockItem e: return many(e);
                case INoneDoBlockItem e: return none(e);
                default: throw new ArgumentException("Unknown do-block item.");
            }
        }

        /// <summary>This item, then its Next, and so on (region markers included).</summary>
        public static IEnumerable<IDoBlockItem> Items(this IDoBlockItem first)
        {
            for (var item = first; item != null; item = item.Next.HasValue ? item.Next.Value : null)
                yield return item;
        }

        public static IEnumerable<ITermDoBlockItem> TermItems(this IDoBlockItem first)
        {
            return first.Items().OfType<ITermDoBlockItem>();
        }

        /// <summary>Each start…end span becomes a region; each other term item is itself. Indexes here are region indexes.</summary>
        public static IEnumerable<IUnion<DoBlockRegion, ITermDoBlockItem>> GetRegions(this IEnumerable<IDoBlockItem> items)
        {
            return DoBlockRegion.Split(items).Select(entry => entry.region != null
                ? Union.Unit<DoBlockRegion, ITermDoBlockItem>(entry.region)
                : Union.Error<DoBlockRegion, ITermDoBlockItem>(entry.item));
        }
    }

    public sealed class RegionData
    {
        private const string CollapsedMark = ";collapsed";

        public RegionData(string name, bool collapsed)
        {
            Name = name;
            Collapsed = collapsed;
        }

        public string Name { get; }
        public bool Collapsed { get; }

        /// <summary>Data is "Name" or "Name;collapsed".</summary>
        public static RegionData Parse(string data)
        {
            var text = (data ?? "").Trim();
            var collapsed = text.EndsWith(CollapsedMark, StringComparison.OrdinalIgnoreCase);
            if (collapsed) text = text.Substring(0, text.Length - CollapsedMark.Length).TrimEnd();
            return new RegionData(text, collapsed);
        }
    }

    /// <summary>The items between a region start and its end, within a do block's chain.</summary>
    public sealed class DoBlockRegion
    {
        public DoBlockRegion(IRegionStartDoBlockItem start, IReadOnlyList<ITermDoBlockItem> contents, IRegionEndDoBlockItem end)
        {
            Start = start;
            Contents = contents;
            End = end;
        }

        public IRegionStartDoBlockItem Start { get; }
        public IReadOnlyList<ITermDoBlockItem> Contents { get; }
        public IRegionEndDoBlockItem End { get; }

        public RegionData GetData() => RegionData.Parse(Start.Data);

        public bool CanGetTypableTerm => Contents.Count > 0;

        /// <summary>The term of the region's last item, whose type stands for the region.</summary>
        public ILambdaTerm GetTypableTerm()
        {
            if (!CanGetTypableTerm) throw new InvalidOperationException("The region is empty.");
            return Contents[Contents.Count - 1].Term;
        }

        /// <summary>The region's raw items, markers included, in order.</summary>
        public IEnumerable<IDoBlockItem> RawItems()
        {
            yield return Start;
            foreach (var item in Contents) yield return item;
            if (End != null) yield return End;
        }

        internal static List<(DoBlockRegion region, ITermDoBlockItem item)> Split(IEnumerable<IDoBlockItem> items)
        {
            var result = new List<(DoBlockRegion, ITermDoBlockItem)>();
            IRegionStartDoBlockItem start = null;
            var contents = new List<ITermDoBlockItem>();
            foreach (var item in items)
            {
                switch (item)
                {
                    case IRegionStartDoBlockItem s:
                        start = s;
                        contents = new List<ITermDoBlockItem>();
                        break;
                    case IRegionEndDoBlockItem e:
                        if (start != null) result.Add((new DoBlockRegion(start, contents, e), null));
                        start = null;
                        break;
                    case ITermDoBlockItem t:
                        if (start != null) contents.Add(t);
                        else result.Add((null, t));
                        break;
                }
            }
            if (start != null) result.Add((new DoBlockRegion(start, contents, null), null));
            return result;
        }
    }

    /// <summary>Recognises the applications the compiler emits for operators and keywords.</summary>
    public abstract class ApplicationReader<T>
    {
        public T Read(IApplicationTerm app)
        {
            if (!(app.Function is IVariableTerm function)) return IsInvocation();
            var args = app.Arguments;
            var key = function.FullName?.FullName;
            if (args.Count == 2)
            {
                switch (key)
                {
                    case "Core.Subtract": return IsSubtract(args[0], args[1]);
                    case "Core.Divide": return IsDivide(args[0], args[1]);
                    case "Core.Modulus": return IsModulus(args[0], args[1]);
                    case "Core.Equal": return IsEqual(args[0], args[1]);
                    case "Core.NotEqual": return IsNotEqual(args[0], args[1]);
                    case "Core.LessThan": return IsLessThan(args[0], args[1]);
                    case "Core.LessThanOrEqualTo": return IsLessThanOrEqualTo(args[0], args[1]);
                    case "Core.GreaterThan": return IsGreaterThan(args[0], args[1]);
                    case "Core.GreaterThanOrEqualTo": return IsGreaterThanOrEqualTo(args[0], args[1]);
                }
            }
            else if (args.Count == 1)
            {
                var arg = LambdaTerm.Unwrap(args[0]);
                switch (key)
                {
                    case "Core.Not": return IsNot(args[0]);
                    case "Core.Unit": return arg is IStructTerm structTerm ? IsExtract(structTerm) : IsReturn(args[0]);
                    case "List.Sum" when arg is IArrayTerm array: return IsSum(array);
                    case "List.Product" when arg is IArrayTerm array: return IsProduct(array);
                    case "List.Conjunction" when arg is IArrayTerm array: return IsConjunction(array);
                    case "List.Disjunction" when arg is IArrayTerm array: return IsDisjunction(array);
                }
            }
            else if (args.Count == 3 && key == "If")
            {
                return IsIf(args[0], args[1], args[2]);
            }
            return IsApplication(function);
        }

        public abstract T IsApplication(IVariableTerm function);
        public abstract T IsInvocation();
        public abstract T IsConjunction(IArrayTerm array);
        public abstract T IsDisjunction(IArrayTerm array);
        public abstract T IsSum(IArrayTerm array);
        public abstract T IsProduct(IArrayTerm array);
        public abstract T IsSubtract(ILambdaTerm left, ILambdaTerm right);
        public abstract T IsDivide(ILambdaTerm left, ILambdaTerm right);
        public abstract T IsModulus(ILambdaTerm left, ILambdaTerm right);
        public abstract T IsEqual(ILambdaTerm left, ILambdaTerm right);
        public abstract T IsNotEqual(ILambdaTerm left, ILambdaTerm right);
        public abstract T IsLessThan(ILambdaTerm left, ILambdaTerm right);
        public abstract T IsLessThanOrEqualTo(ILambdaTerm left, ILambdaTerm right);
        public abstract T IsGreaterThan(ILambdaTerm left, ILambdaTerm right);
        public abstract T IsGreaterThanOrEqualTo(ILambdaTerm left, ILambdaTerm right);
        public abstract T IsNot(ILambdaTerm operand);
        public abstract T IsReturn(ILambdaTerm operand);
        public abstract T IsExtract(IStructTerm structTerm);
        public abstract T IsIf(ILambdaTerm condition, ILambdaTerm then, ILambdaTerm otherwise);
    }
}
