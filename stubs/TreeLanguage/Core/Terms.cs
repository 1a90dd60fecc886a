// Replacement for the unavailable TreeLanguage library: the immutable terms, do-block items, top elements and generators.
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace TreeLanguage.Core
{
    internal abstract class Term : ILambdaTerm
    {
        private string label;

        protected Term(ITermSource source)
        {
            Source = source;
        }

        public ITermSource Source { get; }
        public abstract LambdaTermType TermKind { get; }
        public string Label => label ??= TermPrinter.Label(this);

        public override string ToString() => Label;
    }

    internal sealed class LiteralTerm<T> : Term, ILiteralTerm<T>
    {
        public LiteralTerm(ITermSource source, T value) : base(source)
        {
            Value = value;
        }

        public T Value { get; }

        public override LambdaTermType TermKind
        {
            get
            {
                switch (Value)
                {
                    case string _: return LambdaTermType.StringLiteral;
                    case bool _: return LambdaTermType.BooleanLiteral;
                    case double d: return Math.Floor(d) == d && !double.IsInfinity(d) ? LambdaTermType.IntegerLiteral : LambdaTermType.FloatLiteral;
                    default: throw new InvalidOperationException("Unknown literal.");
                }
            }
        }
    }

    internal sealed class VariableTerm : Term, IVariableTerm
    {
        public VariableTerm(ITermSource source, string name) : base(source)
        {
            Name = name;
            if (name.StartsWith("@")) FullName = new GlobalName(GlobalNames.ToKey(name));
        }

        public string Name { get; }
        public bool IsGlobal => FullName != null;
        public GlobalName FullName { get; }
        public override LambdaTermType TermKind => LambdaTermType.Variable;
    }

    internal sealed class AbstractionTerm : Term, IAbstractionTerm
    {
        public AbstractionTerm(ITermSource source, bool isReader, ICountable<ParameterElement> parameters, ILambdaTerm body) : base(source)
        {
            if (parameters.Count == 0) throw new ArgumentException("There must be at least one parameter.");
            IsReader = isReader;
            Parameters = parameters;
            Body = body;
        }

        public bool IsReader { get; }
        public ICountable<ParameterElement> Parameters { get; }
        public ILambdaTerm Body { get; }
        public override LambdaTermType TermKind => LambdaTermType.Abstraction;
    }

    internal sealed class ApplicationTerm : Term, IApplicationTerm
    {
        public ApplicationTerm(ITermSource source, ILambdaTerm function, ICountable<ILambdaTerm> arguments) : base(source)
        {
            Function = function;
            Arguments = arguments;
        }

        public ILambdaTerm Function { get; }
        public ICountable<ILambdaTerm> Arguments { get; }
        public override LambdaTermType TermKind => LambdaTermType.Application;
    }

    internal sealed class ArrayTerm : Term, IArrayTerm
    {
        public ArrayTerm(ITermSource source, ICountable<ILambdaTerm> items) : base(source)
        {
            Items = items;
        }

        public ICountable<ILambdaTerm> Items { get; }
        public override LambdaTermType TermKind => LambdaTermType.Array;
    }

    internal sealed class DoBlockTerm : Term, IDoBlockTerm
    {
        public DoBlockTerm(ITermSource source, IDoBlockItem firstItem) : base(source)
        {
            FirstItem = firstItem ?? throw new ArgumentNullException(nameof(firstItem));
        }

        public IDoBlockItem FirstItem { get; }
        public override LambdaTermType TermKind => LambdaTermType.DoBlock;
    }

    internal sealed class TypeTerm : Term, ITypeTerm
    {
        public TypeTerm(ITermSource source, MetaType type) : base(source)
        {
            Type = type;
        }

        public MetaType Type { get; }
        public override LambdaTermType TermKind => LambdaTermType.Type;
    }

    internal sealed class PlaceholderTerm : Term, IPlaceholderTerm
    {
        public PlaceholderTerm(ITermSource source) : base(source)
        {
        }

        public override LambdaTermType TermKind => LambdaTermType.Placeholder;
    }

    internal sealed class StructTerm : Term, IStructTerm
    {
        public StructTerm(ITermSource source, ICountable<IStructMember> members) : base(source)
        {
            Members = members;
        }

        public ICountable<IStructMember> Members { get; }
        public override LambdaTermType TermKind => LambdaTermType.Struct;
    }

    internal sealed class StructMember : IStructMember
    {
        public StructMember(ParameterElement parameter, ILambdaTerm value)
        {
            Parameter = parameter;
            Value = value;
        }

        public ParameterElement Parameter { get; }
        public ILambdaTerm Value { get; }
    }

    // ---------------------------------------------------------------------------------------------
    // Do-block items

    public abstract class DoBlockItemBase : IDoBlockItem
    {
        protected DoBlockItemBase(IMaybe<IDoBlockItem> next)
        {
            Next = next ?? Maybe.Nothing<IDoBlockItem>();
        }

        public IMaybe<IDoBlockItem> Next { get; }

        /// <summary>A copy of this item followed by <paramref name="next"/>.</summary>
        public abstract IDoBlockItem WithNext(IMaybe<IDoBlockItem> next);
    }

    public abstract class TermDoBlockItemBase : DoBlockItemBase, ITermDoBlockItem
    {
        protected TermDoBlockItemBase(bool bind, ILambdaTerm term, IMaybe<IDoBlockItem> next) : base(next)
        {
            if (term is IDoBlockTerm) throw new ArgumentException("A do-block item cannot hold a do block.");
            Bind = bind;
            Term = term;
        }

        public bool Bind { get; }
        public ILambdaTerm Term { get; }
    }

    public sealed class NoneDoBlockItem : TermDoBlockItemBase, INoneDoBlockItem
    {
        public NoneDoBlockItem(bool bind, ILambdaTerm term, IMaybe<IDoBlockItem> next) : base(bind, term, next)
        {
        }

        public override IDoBlockItem WithNext(IMaybe<IDoBlockItem> next) => new NoneDoBlockItem(Bind, Term, next);
    }

    public sealed class SingleDoBlockItem : TermDoBlockItemBase, ISingleDoBlockItem
    {
        public SingleDoBlockItem(bool bind, ILambdaTerm term, ParameterElement parameter, IMaybe<IDoBlockItem> next) : base(bind, term, next)
        {
            Parameter = parameter;
        }

        public ParameterElement Parameter { get; }

        public override IDoBlockItem WithNext(IMaybe<IDoBlockItem> next) => new SingleDoBlockItem(Bind, Term, Parameter, next);
    }

    public sealed class ManyDoBlockItem : TermDoBlockItemBase, IManyDoBlockItem
    {
        public ManyDoBlockItem(bool bind, ILambdaTerm term, ICountable<ParameterElement> parameters, IMaybe<IDoBlockItem> next) : base(bind, term, next)
        {
            Parameters = parameters;
        }

        public ICountable<ParameterElement> Parameters { get; }

        public override IDoBlockItem WithNext(IMaybe<IDoBlockItem> next) => new ManyDoBlockItem(Bind, Term, Parameters, next);
    }

    internal sealed class RegionStartDoBlockItem : DoBlockItemBase, IRegionStartDoBlockItem
    {
        public RegionStartDoBlockItem(string data, IMaybe<IDoBlockItem> next) : base(next)
        {
            Data = data;
        }

        public string Data { get; }

        public override IDoBlockItem WithNext(IMaybe<IDoBlockItem> next) => new RegionStartDoBlockItem(Data, next);
    }

    internal sealed class RegionEndDoBlockItem : DoBlockItemBase, IRegionEndDoBlockItem
    {
        public RegionEndDoBlockItem(IMaybe<IDoBlockItem> next) : base(next)
        {
        }

        public override IDoBlockItem WithNext(IMaybe<IDoBlockItem> next) => new RegionEndDoBlockItem(next);
    }

    // ---------------------------------------------------------------------------------------------
    // Top elements

    public sealed class CompiledAssignmentElement : IAssignmentElement
    {
        public CompiledAssignmentElement(string name, bool cached, IMaybe<IGlobalType> givenType, ILambdaTerm value)
        {
            Name = GlobalNames.ToKey(name.Trim());
            Cached = cached;
            GivenType = givenType ?? Maybe.Nothing<IGlobalType>();
            Value = value;
        }

        public string Name { get; }
        public bool Cached { get; }
        public IMaybe<IGlobalType> GivenType { get; }
        public ILambdaTerm Value { get; }
    }

    /// <summary>Spellings of global names: code <c>@Demo.Square</c> / <c>@.If</c>, key <c>Demo.Square</c> / <c>If</c>.</summary>
    internal static class GlobalNames
    {
        public static string ToKey(string name)
        {
            if (name.StartsWith("@")) name = name.Substring(1);
            if (name.StartsWith(".")) name = name.Substring(1);
            return name;
        }
    }

    // ---------------------------------------------------------------------------------------------
    // Generators and sources

    /// <summary>Source of internally generated terms: not a step, not editable.</summary>
    public sealed class InternalTermSource : ITermSource
    {
        public static readonly ITermSource Instance = new InternalTermSource();
        public static readonly ICodedElementGenerator Generator = new CompiledCodedElementGenerator(Instance);

        private InternalTermSource()
        {
        }

        public int SourcePrecedence => 0;
        public bool Editable => false;
    }

    public sealed class CompiledCodedElementGenerator : ICodedElementGenerator, ITopElementGenerator, ILambdaTermGenerator
    {
        public CompiledCodedElementGenerator(ITermSource source)
        {
            Source = source;
        }

        public ITermSource Source { get; }
        public ILambdaTermGenerator Term => this;
        public ITopElementGenerator Top => this;

        public IAssignmentElement CreateAssignment(string name, ILambdaTerm value)
            => new CompiledAssignmentElement(name, false, Maybe.Nothing<IGlobalType>(), value);

        public IPlaceholderTerm CreatePlaceholder() => new PlaceholderTerm(Source);
        public ILiteralTerm<string> CreateString(string value) => new LiteralTerm<string>(Source, value);
        public ILiteralTerm<double> CreateNumber(double value) => new LiteralTerm<double>(Source, value);
        public ILiteralTerm<bool> CreateBoolean(bool value) => new LiteralTerm<bool>(Source, value);
        public IVariableTerm CreateVariable(string name) => new VariableTerm(Source, name);
        public ITypeTerm CreateType(MetaType type) => new TypeTerm(Source, type);

        public IApplicationTerm App(string globalName, params ILambdaTerm[] args)
            => CreateApplication(CreateVariable(globalName), args.ToCountable());

        public IApplicationTerm CreateApplication(ILambdaTerm function, ICountable<ILambdaTerm> args)
            => new ApplicationTerm(Source, function, args.Eager());

        public IArrayTerm CreateArray(ICountable<ILambdaTerm> items) => new ArrayTerm(Source, items.Eager());

        public IAbstractionTerm CreateAbstraction(bool isReader, ICountable<ParameterElement> parameters, IDoBlockTerm body)
            => new AbstractionTerm(Source, isReader, parameters.Eager(), body);

        public IStructTerm CreateStruct(ICountable<IStructMember> members) => new StructTerm(Source, members.Eager());
        public IStructMember CreateStructMember(ParameterElement name, IDoBlockTerm value) => new StructMember(name, value);
        public IDoBlockTerm CreateDoBlock(IDoBlockItem first) => new DoBlockTerm(Source, first);
        public IRegionStartDoBlockItem CreateRegionStart(string data) => new RegionStartDoBlockItem(data, null);
        public IRegionEndDoBlockItem CreateRegionEnd() => new RegionEndDoBlockItem(null);

        public ITermDoBlockItem CreateNoneDoBlockItem(bool bind, ILambdaTerm term, IMaybe<IDoBlockItem> next)
            => new NoneDoBlockItem(bind, term, next);

        public ITermDoBlockItem CreateSingleDoBlockItem(bool bind, ILambdaTerm term, ParameterElement parameter, IMaybe<IDoBlockItem> next)
            => new SingleDoBlockItem(bind, term, parameter, next);

        public ITermDoBlockItem CreateManyDoBlockItem(bool bind, ILambdaTerm term, ICountable<ParameterElement> parameters, IMaybe<IDoBlockItem> next)
            => new ManyDoBlockItem(bind, term, parameters.Eager(), next);

        public IDoBlockItem Join(IDoBlockItem first, ILinkedList<IDoBlockItem> rest)
            => DoBlockItems.Link(new[] { first }.Concat(rest).ToList());
    }

    internal static class DoBlockItems
    {
        /// <summary>Copies of the items linked in order; the head is returned.</summary>
        public static IDoBlockItem Link(IReadOnlyList<IDoBlockItem> items)
        {
            var next = Maybe.Nothing<IDoBlockItem>();
            for (var i = items.Count - 1; i >= 0; i--)
                next = Maybe.Just(WithNext(items[i], next));
            return next.Value;
        }

        public static IDoBlockItem WithNext(IDoBlockItem item, IMaybe<IDoBlockItem> next)
        {
            if (item is DoBlockItemBase known) return known.WithNext(next);
            throw new ArgumentException("Unknown do-block item.");
        }
    }
}
