// Replacement for the unavailable TreeLanguage library: code completion (the terms that fit a placeholder).
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using TreeLanguage.Core.LambdaEnvironment;
using Utilities;

namespace TreeLanguage.Core.TypeChecking
{
    [Flags]
    public enum CandidateType
    {
        /// <summary>Literals and applications (with placeholder arguments) that fit, besides the local variables.</summary>
        AnyPlaceholder = 1,
        /// <summary>The globals of the environment, besides the local variables.</summary>
        GlobalMetaScope = 2,
    }

    public static class Intellisense
    {
        /// <summary>Whether the type is, or can become, a monad type (<c>Action a</c>).</summary>
        public static bool CanBeMonad(ITypeEnvironment env, MetaType type)
        {
            return type is TypeVariable || type.WhenMonadComposite(Substitutions.Empty, env).HasValue;
        }

        /// <summary>
        /// The terms whose type fits the placeholder's: local variables, literals, globals and applications of global
        /// functions whose result fits (arguments left as placeholders). Globals of <paramref name="excludedNamespaces"/> are left out.
        /// </summary>
        public static IEnumerable<ILambdaTerm> PlaceholderCandidates(
            ILambdaTermGenerator generator,
            ITypeEnvironment env,
            LambdaTermInfo placeholderInfo,
            CandidateType kinds,
            Func<ILambdaTermGenerator, IDoubleScope<IGlobalType, MetaType>, IEnumerable<IVariableTerm>> localVariables,
            IImmutableSet<string> excludedNamespaces)
        {
            var expected = placeholderInfo.IndependentType;
            var substitutions = placeholderInfo.Parent.Substitutions;
            bool Fits(MetaType type) => new Unifier().TryUnify(type, expected);

            var result = new List<ILambdaTerm>();
            foreach (var variable in localVariables(generator, placeholderInfo.Context))
            {
                var type = placeholderInfo.Context.Select(variable.Name, global => global.Independize(), local => substitutions.Apply(local));
                if (Fits(type))
                    result.Add(variable);
            }

            if (kinds.HasFlag(CandidateType.AnyPlaceholder))
            {
                if (Fits(BuiltInTypes.Number))
                    result.Add(generator.CreateNumber(0));
                if (Fits(BuiltInTypes.String))
                    result.Add(generator.CreateString(""));
                if (Fits(BuiltInTypes.Boolean))
                {
                    result.Add(generator.CreateBoolean(true));
                    result.Add(generator.CreateBoolean(false));
                }
                if (Fits(BuiltInTypes.List(new TypeVariable())))
                    result.Add(generator.CreateArray(Countable.Empty<ILambdaTerm>()));
            }

            if (kinds.HasFlag(CandidateType.GlobalMetaScope))
            {
                var applications = new List<ILambdaTerm>();
                foreach (var pair in env.GlobalItems)
                {
                    int dot = pair.Key.LastIndexOf('.');
                    if (excludedNamespaces != null && excludedNamespaces.Contains(dot < 0 ? "" : pair.Key.Substring(0, dot)))
                        continue;
                    var type = pair.Value.Type.Independize();
                    var name = GlobalItemMap.Spell(pair.Key);
                    if (Fits(type))
                        result.Add(generator.CreateVariable(name));
                    if (kinds.HasFlag(CandidateType.AnyPlaceholder) && type is FunctionType function && Fits(function.Result))
                        applications.Add(generator.App(name, function.Parameters.Members.Select(_ => (ILambdaTerm)generator.CreatePlaceholder()).ToArray()));
                }
                result.AddRange(applications);
            }
            return result;
        }
    }
}
