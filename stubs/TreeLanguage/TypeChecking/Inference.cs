// Replacement for the unavailable TreeLanguage library: Hindley-Milner type inference of definitions and console terms.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using Utilities;

namespace TreeLanguage.Core.TypeChecking
{
    public static partial class TypeEnvironment
    {
        /// <summary>
        /// Infers the types of all assignments (they may refer to each other; each group of mutually recursive ones is
        /// inferred together and generalised after), adds the typed globals with their fixed types, and returns the base
        /// environment with these globals and the infos of every term. Declared types are enforced when constrained.
        /// </summary>
        public static ITypeEnvironment Check(ITypeEnvironment baseEnvironment, IEnumerable<INamedTopElement> elements, bool constrained)
        {
            var items = baseEnvironment.GlobalItems;
            var elementList = elements.ToList();
            foreach (var typed in elementList.OfType<ITypedGlobalElement>())
                items = items.With(Define(items, typed.Name), new LambdaEnvironment.GlobalItem(typed.Type, null, typed.Value));

            var assignments = new Dictionary<string, IAssignmentElement>();
            foreach (var assignment in elementList.OfType<IAssignmentElement>())
            {
                var key = Define(items, assignment.Name);
                if (assignments.ContainsKey(key))
                    throw new TypeCheckingException($"'{key}' is defined more than once.");
                assignments[key] = assignment;
            }

            var checker = new Checker(items);
            foreach (var group in DependencyGroups(assignments))
            {
                var monotypes = group.ToDictionary(key => key, key => (MetaType)new TypeVariable());
                checker.Group = monotypes;
                foreach (var key in group)
                {
                    checker.Definition = key;
                    checker.Unify(monotypes[key], checker.Infer(assignments[key].Value, Checker.NoLocals), assignments[key].Value);
                }
                checker.Group = null;
                foreach (var key in group)
                {
                    var inferred = GlobalType.Create(checker.Apply(monotypes[key]));
                    var given = assignments[key].GivenType;
                    if (constrained && given.HasValue && !Checker.IsInstance(inferred.ContainedType, given.Value.ContainedType))
                        throw new TypeCheckingException($"'{key}' has the type {inferred.ContainedType}, which does not fit its declared type {given.Value.ContainedType}.");
                    var type = constrained && given.HasValue ? given.Value : inferred;
                    checker.Globals = checker.Globals.With(key, new LambdaEnvironment.GlobalItem(type, assignments[key].Value, null));
                }
            }

            var info = checker.Finish();
            info.AddAll(baseEnvironment.ExtraInfo);
            return new LambdaEnvironment(checker.Globals, info);
        }

        /// <summary>Type-checks a console term against the environment; its thunk evaluates it there.</summary>
        public static RunInfo PrepareToRun(ITypeEnvironment env, ILambdaTerm term, bool flag)
        {
            var checker = new Checker(env.GlobalItems);
            var type = checker.Infer(term, Checker.NoLocals);
            var info = checker.Finish();
            info.AddAll(env.ExtraInfo);
            return new RunInfo(GlobalType.Create(checker.Apply(type)), Evaluator.Evaluate(env, term), info);
        }

        public static LambdaEnvironment.EnvironmentBuilder ToBuilder(ITypeEnvironment baseEnvironment)
        {
            return new LambdaEnvironment.EnvironmentBuilder(baseEnvironment);
        }

        private static string Define(GlobalItemMap items, string name)
        {
            var key = GlobalItemMap.KeyOf(name ?? "");
            if (key.Length == 0)
                throw new TypeCheckingException("A definition has no name.");
            if (items.ContainsKey(key))
                throw new TypeCheckingException($"'{key}' is already defined.");
            return key;
        }

        /// <summary>The strongly connected components of the reference graph, each after the groups it uses (Tarjan).</summary>
        private static List<List<string>> DependencyGroups(Dictionary<string, IAssignmentElement> assignments)
        {
            var result = new List<List<string>>();
            var index = new Dictionary<string, int>();
            var low = new Dictionary<string, int>();
            var stack = new Stack<string>();
            var onStack = new HashSet<string>();

            void Visit(string key)
            {
                index[key] = low[key] = index.Count;
                stack.Push(key);
                onStack.Add(key);
                foreach (var used in Checker.Terms(assignments[key].Value).OfType<IVariableTerm>()
                    .Where(v => v.FullName != null).Select(v => v.FullName.FullName).Where(assignments.ContainsKey).Distinct())
                {
                    if (!index.ContainsKey(used))
                    {
                        Visit(used);
                        low[key] = Math.Min(low[key], low[used]);
                    }
                    else if (onStack.Contains(used))
                        low[key] = Math.Min(low[key], index[used]);
                }
                if (low[key] == index[key])
                {
                    var group = new List<string>();
                    string member;
                    do
                    {
                        member = stack.Pop();
                        onStack.Remove(member);
                        group.Add(member);
                    } while (member != key);
                    result.Add(group);
                }
            }

            foreach (var key in assignments.Keys.OrderBy(k => k, StringComparer.Ordinal))
                if (!index.ContainsKey(key))
                    Visit(key);
            return result;
        }
    }

    internal sealed class UnificationException : Exception
    {
        public UnificationException(string message) : base(message)
        {
        }
    }

    /// <summary>A growing substitution with unification (occurs check included).</summary>
    internal class Unifier
    {
        protected readonly Dictionary<TypeVariable, MetaType> map;

        public Unifier(Dictionary<TypeVariable, MetaType> map = null)
        {
            this.map = map ?? new Dictionary<TypeVariable, MetaType>();
        }

        public MetaType Apply(MetaType type) => Substitutions.Apply(map, type);

        private MetaType Resolve(MetaType type)
        {
            while (type is TypeVariable v && map.TryGetValue(v, out var bound))
                type = bound;
            return type;
        }

        /// <summary>Makes the two types equal or throws UnificationException.</summary>
        public void Unify(MetaType a, MetaType b)
        {
            a = Resolve(a);
            b = Resolve(b);
            if (ReferenceEquals(a, b))
                return;
            if (a is TypeVariable va)
                Bind(va, b);
            else if (b is TypeVariable vb)
                Bind(vb, a);
            else if (a is NamedType na && b is NamedType nb && na.Name == nb.Name)
                return;
            else if (a is CompositeType ca && b is CompositeType cb && ca.Members.Count == cb.Members.Count)
                for (int i = 0; i < ca.Members.Count; i++)
                    Unify(ca.Members[i], cb.Members[i]);
            else if (a is FunctionType fa && b is FunctionType fb && fa.Parameters.Members.Count == fb.Parameters.Members.Count)
            {
                for (int i = 0; i < fa.Parameters.Members.Count; i++)
                    Unify(fa.Parameters.Members[i], fb.Parameters.Members[i]);
                Unify(fa.Result, fb.Result);
            }
            else if (!(a is StructType sa && b is StructType sb && MultiVarMetaTypeComparer.SameFields(sa, sb, (x, y) => { Unify(x, y); return true; })))
                throw new UnificationException($"Cannot unify {Apply(a)} with {Apply(b)}");
        }

        private void Bind(TypeVariable variable, MetaType type)
        {
            if (Apply(type).FreeVariables().Contains(variable))
                throw new UnificationException($"Cannot unify {Apply(variable)} with {Apply(type)} (the type would contain itself)");
            map[variable] = type;
        }

        public bool TryUnify(MetaType a, MetaType b)
        {
            try
            {
                Unify(a, b);
                return true;
            }
            catch (UnificationException)
            {
                return false;
            }
        }
    }

    /// <summary>Infers the types of terms, recording an info for each.</summary>
    internal sealed class Checker : Unifier
    {
        public static readonly ImmutableSortedDictionary<string, MetaType> NoLocals = ImmutableSortedDictionary.Create<string, MetaType>(StringComparer.Ordinal);

        private readonly List<(ILambdaTerm term, MetaType type, ImmutableSortedDictionary<string, MetaType> locals)> records = new List<(ILambdaTerm, MetaType, ImmutableSortedDictionary<string, MetaType>)>();

        public Checker(GlobalItemMap globals)
        {
            Globals = globals;
        }

        /// <summary>The generalised globals known so far.</summary>
        public GlobalItemMap Globals { get; set; }
        /// <summary>The monomorphic types of the definitions being inferred together.</summary>
        public Dictionary<string, MetaType> Group { get; set; }
        /// <summary>The definition being inferred, named in error messages.</summary>
        public string Definition { get; set; }

        /// <summary>The infos of every inferred term, with the final substitutions.</summary>
        public ExtraInfo Finish()
        {
            var info = new ExtraInfo(new Substitutions(new Dictionary<TypeVariable, MetaType>(map)));
            var globals = Globals;
            Func<string, IGlobalType> lookup = key => globals.TryGetValue(key, out var item) ? item.Type : null;
            var scopes = new Dictionary<ImmutableSortedDictionary<string, MetaType>, TermScope>();
            foreach (var (term, type, locals) in records)
            {
                if (!scopes.TryGetValue(locals, out var scope))
                    scopes[locals] = scope = new TermScope(locals, lookup);
                info.Add(term, type, scope);
            }
            return info;
        }

        public void Unify(MetaType a, MetaType b, ILambdaTerm at)
        {
            try
            {
                Unify(a, b);
            }
            catch (UnificationException e)
            {
                throw Error($"{e.Message} in {Quote(at)}.");
            }
        }

        /// <summary>The term's label on one line, quoted.</summary>
        private static string Quote(ILambdaTerm term)
        {
            return "'" + Regex.Replace(term.Label.Trim(), @"\s*\n\s*", " ") + "'";
        }

        private TypeCheckingException Error(string message)
        {
            return new TypeCheckingException(Definition == null ? message : $"{Definition}: {message}");
        }

        public MetaType Infer(ILambdaTerm term, ImmutableSortedDictionary<string, MetaType> locals)
        {
            var type = InferTerm(term, locals);
            records.Add((term, type, locals));
            return type;
        }

        private MetaType InferTerm(ILambdaTerm term, ImmutableSortedDictionary<string, MetaType> locals)
        {
            switch (term)
            {
                case ILiteralTerm<string> _:
                    return BuiltInTypes.String;
                case ILiteralTerm<double> _:
                    return BuiltInTypes.Number;
                case ILiteralTerm<bool> _:
                    return BuiltInTypes.Boolean;
                case ITypeTerm _:
                    return BuiltInTypes.Type;
                case IPlaceholderTerm _:
                    return new TypeVariable();
                case IVariableTerm variable:
                    return Variable(variable, locals);
                case IAbstractionTerm abstraction:
                    var parameterTypes = abstraction.Parameters.Select(_ => (MetaType)new TypeVariable()).ToList();
                    var inner = locals;
                    for (int i = 0; i < parameterTypes.Count; i++)
                        inner = Bind(inner, abstraction.Parameters[i], parameterTypes[i]);
                    var names = abstraction.Parameters.Select(p => p.Name.HasValue ? p.Name.Value : null);
                    return new FunctionType(new ParameterList(parameterTypes, names), Infer(abstraction.Body, inner));
                case IApplicationTerm application:
                    var function = Infer(application.Function, locals);
                    var arguments = application.Arguments.Select(argument => Infer(argument, locals)).ToArray();
                    if (Apply(function) is FunctionType known && known.Parameters.Members.Count != arguments.Length)
                        throw Error($"{known} takes {known.Parameters.Members.Count} argument(s), not {arguments.Length}, in {Quote(term)}.");
                    var result = new TypeVariable();
                    Unify(function, new FunctionType(result, arguments), term);
                    return result;
                case IArrayTerm array:
                    var item = new TypeVariable();
                    foreach (var element in array.Items)
                        Unify(item, Infer(element, locals), element);
                    return BuiltInTypes.List(item);
                case IStructTerm structure:
                    var fieldNames = new List<string>();
                    foreach (var member in structure.Members)
                    {
                        if (!member.Parameter.Name.HasValue)
                            throw Error($"A member of {Quote(term)} has no name.");
                        if (fieldNames.Contains(member.Parameter.Name.Value))
                            throw Error($"The member '{member.Parameter.Name.Value}' appears twice in {Quote(term)}.");
                        fieldNames.Add(member.Parameter.Name.Value);
                    }
                    return new StructType(new ParameterList(structure.Members.Select(m => Infer(m.Value, locals)).ToList(), fieldNames));
                case IDoBlockTerm block:
                    return DoBlock(block, locals);
                default:
                    throw Error($"The term {Quote(term)} cannot be type-checked.");
            }
        }

        private MetaType Variable(IVariableTerm variable, ImmutableSortedDictionary<string, MetaType> locals)
        {
            if (variable.FullName == null)
                return locals.TryGetValue(variable.Name, out var local) ? local : throw Error($"The variable '{variable.Name}' is not defined.");
            var key = variable.FullName.FullName;
            if (Group != null && Group.TryGetValue(key, out var monotype))
                return monotype;
            if (Globals.TryGetValue(key, out var global))
                return global.Type.Independize();
            throw Error($"The global '{variable.Name}' is not defined.");
        }

        private static ImmutableSortedDictionary<string, MetaType> Bind(ImmutableSortedDictionary<string, MetaType> locals, ParameterElement parameter, MetaType type)
        {
            return parameter.Name.HasValue ? locals.SetItem(parameter.Name.Value, type) : locals;
        }

        /// <summary>
        /// One item without output is its term; otherwise each bound item's term is an <c>Action x</c> whose x is given to its
        /// outputs (an unbound item gives its own value), and the block is the last item's action.
        /// </summary>
        private MetaType DoBlock(IDoBlockTerm block, ImmutableSortedDictionary<string, MetaType> locals)
        {
            var items = Items(block).ToList();
            if (items.Count == 0)
                throw Error($"The do block {Quote(block)} has no line.");
            if (items.Count == 1 && items[0] is INoneDoBlockItem)
                return Infer(items[0].Term, locals);
            MetaType last = null;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var type = Infer(item.Term, locals);
                var output = type;
                if (item.Bind || i == items.Count - 1)
                {
                    output = new TypeVariable();
                    Unify(type, BuiltInTypes.Action(output), item.Term);
                }
                switch (item)
                {
                    case ISingleDoBlockItem single when i < items.Count - 1:
                        locals = Bind(locals, single.Parameter, output);
                        break;
                    case IManyDoBlockItem many when i < items.Count - 1:
                        locals = Destructure(locals, many, output);
                        break;
                    case INoneDoBlockItem _:
                        break;
                    default:
                        throw Error($"The last line of a do block cannot have outputs ({Quote(item.Term)}).");
                }
                last = type;
            }
            return last;
        }

        /// <summary>The outputs take the fields of a struct result: by name when the struct has one, else by position.</summary>
        private ImmutableSortedDictionary<string, MetaType> Destructure(ImmutableSortedDictionary<string, MetaType> locals, IManyDoBlockItem item, MetaType result)
        {
            var parameters = item.Parameters;
            if (Apply(result) is TypeVariable)
            {
                var names = parameters.Select((p, i) => p.Name.HasValue ? p.Name.Value : "field" + (i + 1)).ToList();
                Unify(result, new StructType(new ParameterList(names.Select(_ => (MetaType)new TypeVariable()).ToList(), names)), item.Term);
            }
            if (!(Apply(result) is StructType structure) || structure.Parameters.Members.Count < parameters.Count)
                throw Error($"The result of {Quote(item.Term)} is {Apply(result)}, not a struct with {parameters.Count} fields.");
            for (int i = 0; i < parameters.Count; i++)
            {
                int field = parameters[i].Name.HasValue ? structure.Parameters.Names.IndexOf(parameters[i].Name.Value) : -1;
                locals = Bind(locals, parameters[i], structure.Parameters.Members[field >= 0 ? field : i]);
            }
            return locals;
        }

        public static IEnumerable<ITermDoBlockItem> Items(IDoBlockTerm block)
        {
            for (var item = block.FirstItem; item != null; item = item.Next.HasValue ? item.Next.Value : null)
                if (item is ITermDoBlockItem termItem)
                    yield return termItem;
        }

        /// <summary>The term and all the terms inside it.</summary>
        public static IEnumerable<ILambdaTerm> Terms(ILambdaTerm term)
        {
            yield return term;
            IEnumerable<ILambdaTerm> children;
            switch (term)
            {
                case IAbstractionTerm abstraction: children = new[] { abstraction.Body }; break;
                case IApplicationTerm application: children = new[] { application.Function }.Concat(application.Arguments); break;
                case IArrayTerm array: children = array.Items; break;
                case IStructTerm structure: children = structure.Members.Select(m => m.Value); break;
                case IDoBlockTerm block: children = Items(block).Select(i => i.Term); break;
                default: children = Enumerable.Empty<ILambdaTerm>(); break;
            }
            foreach (var child in children)
                foreach (var inner in Terms(child))
                    yield return inner;
        }

        /// <summary>Whether <paramref name="specific"/> is an instance of <paramref name="general"/> (whose variables may stand for any type; those of specific are fixed).</summary>
        public static bool IsInstance(MetaType general, MetaType specific)
        {
            int count = 0;
            var rigid = specific.FreeVariables().ToDictionary(v => v, v => (MetaType)new NamedType("'" + count++));
            return new Unifier().TryUnify(general, specific.Map(v => rigid[v]));
        }
    }
}
