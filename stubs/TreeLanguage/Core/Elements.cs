// Replacement for the unavailable TreeLanguage library: the coded elements, terms, do-block items and generator interfaces.
using System.Linq;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace TreeLanguage.Core
{
    /// <summary>
    /// Any element of the syntax tree: top elements, terms, do-block items, parameters and struct members.
    /// Elements are immutable and compared by reference.
    /// </summary>
    public interface ICodedElement
    {
    }

    public interface ICodedTopElement : ICodedElement
    {
    }

    public interface INamedTopElement : ICodedTopElement
    {
        /// <summary>The global key, e.g. <c>Demo.Square</c> (no <c>@</c>).</summary>
        string Name { get; }
    }

    public interface IAssignmentElement : INamedTopElement
    {
        ILambdaTerm Value { get; }
        /// <summary>Whether the value is evaluated once and kept.</summary>
        bool Cached { get; }
        /// <summary>The declared type, enforced by a constrained environment manager.</summary>
        IMaybe<IGlobalType> GivenType { get; }
    }

    /// <summary>An element whose sub-items can be edited in an integrated way (EditableCompositeOrigin).</summary>
    public interface ICompositeOriginElement : ICodedElement
    {
    }

    /// <summary>The provenance of generated terms.</summary>
    public interface ITermSource
    {
        /// <summary>Terms from sources of precedence 2 or more are evaluation steps and appear in traces.</summary>
        int SourcePrecedence { get; }
        bool Editable { get; }
    }

    public enum LambdaTermType
    {
        Variable,
        Application,
        IntegerLiteral,
        FloatLiteral,
        StringLiteral,
        BooleanLiteral,
        Abstraction,
        Array,
        DoBlock,
        Type,
        Placeholder,
        Struct,
    }

    public interface ILambdaTerm : ICodedElement
    {
        /// <summary>The term printed in the indented syntax (one line where it fits).</summary>
        string Label { get; }
        LambdaTermType TermKind { get; }
        ITermSource Source { get; }
    }

    public interface ILiteralTerm<out T> : ILambdaTerm
    {
        T Value { get; }
    }

    /// <summary>The key of a global variable (<c>Demo.Square</c>, <c>If</c>).</summary>
    public sealed class GlobalName
    {
        public string FullName { get; }

        public GlobalName(string fullName)
        {
            FullName = fullName;
        }
    }

    public interface IVariableTerm : ILambdaTerm
    {
        /// <summary>The code spelling: <c>@Demo.Square</c>, <c>@.If</c> or a local <c>x</c>.</summary>
        string Name { get; }
        bool IsGlobal { get; }
        /// <summary>Null for locals.</summary>
        GlobalName FullName { get; }
    }

    public interface IAbstractionTerm : ILambdaTerm, ICompositeOriginElement
    {
        /// <summary>"reader" rather than "function".</summary>
        bool IsReader { get; }
        ICountable<ParameterElement> Parameters { get; }
        ILambdaTerm Body { get; }
    }

    public interface IApplicationTerm : ILambdaTerm, ICompositeOriginElement
    {
        ILambdaTerm Function { get; }
        ICountable<ILambdaTerm> Arguments { get; }
    }

    public interface IArrayTerm : ILambdaTerm
    {
        ICountable<ILambdaTerm> Items { get; }
    }

    public interface IDoBlockTerm : ILambdaTerm
    {
        IDoBlockItem FirstItem { get; }
    }

    /// <summary>A type used as a value (<c>type Number</c>).</summary>
    public interface ITypeTerm : ILambdaTerm
    {
        MetaType Type { get; }
    }

    public interface IPlaceholderTerm : ILambdaTerm
    {
    }

    public interface IStructTerm : ILambdaTerm, ICompositeOriginElement
    {
        ICountable<IStructMember> Members { get; }
    }

    public interface IStructMember : ICodedElement
    {
        ParameterElement Parameter { get; }
        ILambdaTerm Value { get; }
    }

    /// <summary>A bound name: abstraction parameter, do-block output, struct member name.</summary>
    public sealed class ParameterElement : ICodedElement
    {
        /// <summary>Nothing for an unnamed (blank) parameter.</summary>
        public IMaybe<string> Name { get; }

        /// <summary>Printed before the name; the language has one evaluation mode, so it is empty.</summary>
        public string EvaluationModeCode => "";

        public ParameterElement(IMaybe<string> name)
        {
            Name = name;
        }

        /// <summary>Turns typed text into a legal parameter name (trimmed, invalid characters become '_').</summary>
        public static string FixName(string text)
        {
            var chars = (text ?? "").Trim().Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray();
            var name = new string(chars);
            if (name.Length > 0 && char.IsDigit(name[0])) name = "_" + name;
            return name;
        }

        public override string ToString() => Name.HasValue ? EvaluationModeCode + Name.Value : "[name]";
    }

    /// <summary>One line of a do block; items form an immutable chain linked by Next.</summary>
    public interface IDoBlockItem : ICodedElement
    {
        IMaybe<IDoBlockItem> Next { get; }
    }

    public interface ITermDoBlockItem : IDoBlockItem
    {
        /// <summary>Whether the term is run as an action and its result bound (the only form the compiler makes).</summary>
        bool Bind { get; }
        ILambdaTerm Term { get; }
    }

    public interface INoneDoBlockItem : ITermDoBlockItem
    {
    }

    public interface ISingleDoBlockItem : ITermDoBlockItem
    {
        ParameterElement Parameter { get; }
    }

    public interface IManyDoBlockItem : ITermDoBlockItem, ICompositeOriginElement
    {
        ICountable<ParameterElement> Parameters { get; }
    }

    public interface IRegionStartDoBlockItem : IDoBlockItem
    {
        /// <summary>The raw text after <c>$regionstart</c>.</summary>
        string Data { get; }
    }

    public interface IRegionEndDoBlockItem : IDoBlockItem
    {
    }

    // ---------------------------------------------------------------------------------------------
    // Generators

    public interface ICodedElementGenerator
    {
        ILambdaTermGenerator Term { get; }
        ITopElementGenerator Top { get; }
    }

    public interface ITopElementGenerator
    {
        IAssignmentElement CreateAssignment(string name, ILambdaTerm value);
    }

    /// <summary>Creates fresh immutable elements stamped with its Source.</summary>
    public interface ILambdaTermGenerator
    {
        IPlaceholderTerm CreatePlaceholder();
        ILiteralTerm<string> CreateString(string value);
        ILiteralTerm<double> CreateNumber(double value);
        ILiteralTerm<bool> CreateBoolean(bool value);
        /// <summary>A global for a name starting with '@', else a local.</summary>
        IVariableTerm CreateVariable(string name);
        ITypeTerm CreateType(MetaType type);
        /// <summary>An application of the global spelled <paramref name="globalName"/> (e.g. <c>@Core.Subtract</c>).</summary>
        IApplicationTerm App(string globalName, params ILambdaTerm[] args);
        IApplicationTerm CreateApplication(ILambdaTerm function, ICountable<ILambdaTerm> args);
        IArrayTerm CreateArray(ICountable<ILambdaTerm> items);
        IAbstractionTerm CreateAbstraction(bool isReader, ICountable<ParameterElement> parameters, IDoBlockTerm body);
        IStructTerm CreateStruct(ICountable<IStructMember> members);
        IStructMember CreateStructMember(ParameterElement name, IDoBlockTerm value);
        IDoBlockTerm CreateDoBlock(IDoBlockItem first);
        IRegionStartDoBlockItem CreateRegionStart(string data);
        IRegionEndDoBlockItem CreateRegionEnd();
        ITermDoBlockItem CreateNoneDoBlockItem(bool bind, ILambdaTerm term, IMaybe<IDoBlockItem> next);
        ITermDoBlockItem CreateSingleDoBlockItem(bool bind, ILambdaTerm term, ParameterElement parameter, IMaybe<IDoBlockItem> next);
        ITermDoBlockItem CreateManyDoBlockItem(bool bind, ILambdaTerm term, ICountable<ParameterElement> parameters, IMaybe<IDoBlockItem> next);
        /// <summary>Relinks copies of the items so that each Next is the following one; returns the new head.</summary>
        IDoBlockItem Join(IDoBlockItem first, ILinkedList<IDoBlockItem> rest);
    }
}
