using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LambdaGUI.LambdaTokens;
using LambdaGUI.Utils;
using Utilities;

namespace LambdaGUI.Dummy
{
    /// <summary>
    /// A node of the displayed code. A token shows either its own text or the concatenation of its
    /// children; in ContentMode.Text with children it shows its text but edits as its children's code.
    /// Positions, paths, indentation and texts are computed by the TokenRoot's update pass, which runs
    /// whenever a token of an attached tree changes its content.
    /// </summary>
    public class Token
    {
        /// <summary>
        /// Spaces per indentation level. Two keeps a line below "·  x" a sibling of x in the indented
        /// parser (deeper than the bullet but not deeper than x).
        /// </summary>
        internal const int TabWidth = 2;

        private ColoredString _Text = ColoredString.Empty;
        private ICountable<Token> _Children = Countable.Empty<Token>();
        private ContentMode _Mode = ContentMode.Text;

        private TokenRoot _Root;
        private Token _Parent;
        private int _ChildIndex;

        public ColoredString Text { get; private set; } = ColoredString.Empty;
        public string HiddenText { get; private set; } = "";
        public Range Range { get; private set; }
        public Range HiddenRange => new Range(Range.Start, HiddenText.Length);
        public int Tabs { get; private set; }

        public TokenRoot Root => _Root;

        public virtual TokenOptions Options => TokenOptions.None;

        public virtual bool IsBlank => false;

        #region Constructors

        public Token()
        {
        }

        public Token(string text, byte color) : this(new ColoredString(text, color))
        {
        }

        public Token(string text, LambdaColor color) : this(text, (byte)color)
        {
        }

        public Token(ColoredString text)
        {
            _Text = text;
        }

        public Token(ICountable<Token> children)
        {
            _Children = children.ToCountable();
            _Mode = ContentMode.Children;
        }

        public Token(ContentUnion content)
        {
            ApplyContent(content);
        }

        #endregion

        #region Content

        protected void SetText(ColoredString text)
        {
            _Text = text;
            _Children = Countable.Empty<Token>();
            _Mode = ContentMode.Text;
            ContentChanged();
        }

        /// <summary>
        /// The children are copied, so a lazy sequence is read once and the same instances stay.
        /// </summary>
        protected void SetChildren(params Token[] children)
        {
            SetChildren((IEnumerable<Token>)children);
        }

        protected void SetChildren(IEnumerable<Token> children)
        {
            _Children = children.ToCountable();
            _Mode = ContentMode.Children;
            ContentChanged();
        }

        protected void SetContent(ContentUnion content)
        {
            ApplyContent(content);
            ContentChanged();
        }

        private void ApplyContent(ContentUnion content)
        {
            _Text = content.Text;
            _Children = content.Children.ToCountable();
            _Mode = content.Mode;
        }

        private void ContentChanged()
        {
            if (_Root != null && !_Root.Updating)
                _Root.Refresh(this);
        }

        public T Switch<T>(Func<ColoredString, T> onText, Func<ICountable<Token>, T> onChildren)
        {
            return _Mode == ContentMode.Text ? onText(_Text) : onChildren(_Children);
        }

        /// <summary>
        /// A one-element sequence typed as tokens, so that it can be joined with sequences of any
        /// token type.
        /// </summary>
        public ICountable<Token> Unit()
        {
            return Countable.Unit(this);
        }

        #endregion

        #region Layout

        /// <summary>
        /// Indentation level of the token's children (NestedToken and indenting line breaks go one
        /// level deeper).
        /// </summary>
        internal virtual int GetChildTabs(int tabs)
        {
            return tabs;
        }

        /// <summary>
        /// Text shown before the content (a line break and its indentation).
        /// </summary>
        internal virtual string GetLead(int tabs)
        {
            return "";
        }

        /// <summary>
        /// Records where the token sits; runs top-down before the token's own text is computed, so an
        /// override may still change the content (the new content is used in the same pass).
        /// </summary>
        protected virtual void BeforeUpdate(TokenRoot root, IUnion<Token, TokenRoot> parent, int depth, int tabs,
                                            int textIndex, int childIndex, int listIndex)
        {
            _Root = root;
            _Parent = parent.Leave(token => token, _ => null);
            Tabs = tabs;
            _ChildIndex = childIndex;
        }

        private void Layout(TokenRoot root, Token parent, int depth, int tabs, int textIndex, int childIndex, ref int listIndex)
        {
            BeforeUpdate(root,
                parent == null ? Union.Error<Token, TokenRoot>(root) : Union.Unit<Token, TokenRoot>(parent),
                depth, tabs, textIndex, childIndex, listIndex++);

            var lead = GetLead(tabs);
            var childTabs = GetChildTabs(tabs);
            var text = ColoredString.CreateBuilder();
            var hidden = new StringBuilder(lead);
            text.Append(lead, 0);

            // Children of a Text token are not displayed: their positions count in the hidden code.
            var index = textIndex + lead.Length;
            for (var i = 0; i < _Children.Count; i++)
            {
                var child = _Children[i];
                child.Layout(root, this, depth + 1, childTabs, index, i, ref listIndex);
                index += _Mode == ContentMode.Children ? child.Text.Length : child.HiddenText.Length;
                if (_Mode == ContentMode.Children)
                    text.Append(child.Text);
                hidden.Append(child.HiddenText);
            }
            if (_Mode == ContentMode.Text)
            {
                text.Append(_Text);
                if (_Children.Count == 0)
                    hidden.Append(_Text.Text);
            }

            Text = text.ToImmutable();
            HiddenText = hidden.ToString();
            Range = new Range(textIndex, Text.Length);
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Parent, grandparent, ... up to the root token; the token itself is not included.
        /// </summary>
        public IEnumerable<Token> Ancestors
        {
            get
            {
                for (var token = _Parent; token != null; token = token._Parent)
                    yield return token;
            }
        }

        /// <summary>
        /// Child indexes from the root token; empty for the root token.
        /// </summary>
        public ILinkedList<int> Path
        {
            get
            {
                var path = LinkedLists.Empty<int>();
                for (var token = this; token._Parent != null; token = token._Parent)
                    path = LinkedLists.Cons(token._ChildIndex, path);
                return path;
            }
        }

        private IEnumerable<Token> DisplayedChildren => _Mode == ContentMode.Children ? _Children : Enumerable.Empty<Token>();

        /// <summary>
        /// This token and its displayed descendants in pre-order.
        /// </summary>
        private IEnumerable<Token> PreOrder()
        {
            yield return this;
            foreach (var child in DisplayedChildren)
                foreach (var token in child.PreOrder())
                    yield return token;
        }

        private IReadOnlyList<Token> AllTokens()
        {
            var top = this;
            while (top._Parent != null)
                top = top._Parent;
            return top.PreOrder().ToList();
        }

        public IMaybe<Token> FirstBlank => PreOrder().Where(token => token.IsBlank).WhenFirst();

        public IMaybe<Token> NextBlank => AllTokens().SkipWhile(token => token != this).Skip(1).Where(token => token.IsBlank).WhenFirst();

        /// <summary>
        /// The next element in pre-order outside this token's subtree (the one inserted after it):
        /// plain leaves between elements that are not blanks, such as separators and brackets, are
        /// passed over.
        /// </summary>
        public IMaybe<Token> NextNonDescendant
        {
            get
            {
                for (var token = this; token._Parent != null; token = token._Parent)
                {
                    var siblings = token._Parent._Children;
                    for (var i = token._ChildIndex + 1; i < siblings.Count; i++)
                        if (siblings[i]._Children.Count > 0 || siblings[i].IsBlank)
                            return Maybe.Just(siblings[i]);
                }
                return Maybe.Nothing<Token>();
            }
        }

        /// <summary>
        /// Tests this token, then its ancestors nearest first, and stops at the first match.
        /// </summary>
        public IMaybe<Token> Find(Func<Token, bool> predicate)
        {
            if (predicate(this))
                return Maybe.Just(this);
            foreach (var token in Ancestors)
                if (predicate(token))
                    return Maybe.Just(token);
            return Maybe.Nothing<Token>();
        }

        private bool IsSimilar(Token other)
        {
            return other.GetType() == GetType() && other.HiddenText == HiddenText;
        }

        /// <summary>
        /// The nearest token before this one in pre-order that looks like oldToken (same kind, same
        /// code): after a move, where the moved token went.
        /// </summary>
        public IMaybe<Token> GetPrevSimilar(Token oldToken)
        {
            var tokens = AllTokens();
            for (var i = IndexIn(tokens) - 1; i >= 0; i--)
                if (oldToken.IsSimilar(tokens[i]))
                    return Maybe.Just(tokens[i]);
            return Maybe.Nothing<Token>();
        }

        public IMaybe<Token> GetNextSimilar(Token oldToken)
        {
            var tokens = AllTokens();
            var index = IndexIn(tokens);
            for (var i = index < 0 ? tokens.Count : index + 1; i < tokens.Count; i++)
                if (oldToken.IsSimilar(tokens[i]))
                    return Maybe.Just(tokens[i]);
            return Maybe.Nothing<Token>();
        }

        private int IndexIn(IReadOnlyList<Token> tokens)
        {
            for (var i = 0; i < tokens.Count; i++)
                if (tokens[i] == this)
                    return i;
            return -1;
        }

        /// <summary>
        /// The deepest displayed token at the index that offers some operation.
        /// </summary>
        public IMaybe<Token> SelectableTokenAt(int index)
        {
            if (!Range.Contains(index))
                return Maybe.Nothing<Token>();
            foreach (var child in DisplayedChildren)
            {
                if (child.Range.Contains(index))
                {
                    var found = child.SelectableTokenAt(index);
                    if (found.HasValue)
                        return found;
                    break;
                }
            }
            return (Options & ~TokenOptions.None) != 0 ? Maybe.Just(this) : Maybe.Nothing<Token>();
        }

        #endregion

        #region Operations

        public virtual IErrorMonad Parse(string code)
        {
            return ErrorMonad.Error<object>(new ParsingException("This token cannot be edited."));
        }

        public virtual void Replace(object element, ref bool allowInsert)
        {
            throw new InvalidOperationException("This token cannot be replaced.");
        }

        public virtual void InsertBefore()
        {
            throw new InvalidOperationException("Cannot insert before this token.");
        }

        public virtual void InsertAfter()
        {
            throw new InvalidOperationException("Cannot insert after this token.");
        }

        public virtual void InsertHorizontallyBefore()
        {
            throw new InvalidOperationException("Cannot insert horizontally before this token.");
        }

        public virtual void InsertHorizontallyAfter()
        {
            throw new InvalidOperationException("Cannot insert horizontally after this token.");
        }

        public virtual void Remove()
        {
            throw new InvalidOperationException("This token cannot be removed.");
        }

        public virtual void Move(MoveDirection direction)
        {
            throw new InvalidOperationException("This token cannot be moved.");
        }

        public virtual IMaybe<ToolTipInfo> GetToolTipInfo()
        {
            return Maybe.Nothing<ToolTipInfo>();
        }

        public virtual object GetHelpObject()
        {
            return null;
        }

        #endregion

        #region Nested types

        public enum ContentMode
        {
            /// <summary>Shows the text; with children, edits as the children's code.</summary>
            Text,
            /// <summary>Shows the children.</summary>
            Children
        }

        public sealed class ContentUnion
        {
            public readonly ColoredString Text;
            public readonly ICountable<Token> Children;
            public readonly ContentMode Mode;

            public ContentUnion(ColoredString text, ICountable<Token> children, ContentMode mode)
            {
                Text = text ?? ColoredString.Empty;
                Children = children ?? Countable.Empty<Token>();
                Mode = mode;
            }
        }

        public class ParsingException : Exception
        {
            public ParsingException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Holds a token tree for an editor: lays it out when attached and after every content change
        /// of one of its tokens, then raises TokenContentChanged.
        /// </summary>
        public abstract class TokenRoot
        {
            public Token Token { get; }
            public object TopElement { get; }

            internal bool Updating { get; private set; }

            public event EventHandler<TokenEventArgs> TokenContentChanged;

            protected TokenRoot(Token token, object topElement)
            {
                Token = token ?? throw new ArgumentNullException(nameof(token));
                TopElement = topElement;
                Update();
            }

            public abstract void ReplaceTopElement(object value);

            public IMaybe<Token> FromPath(ILinkedList<int> path)
            {
                var token = Token;
                foreach (var index in path)
                {
                    if (index < 0 || index >= token._Children.Count)
                        return Maybe.Nothing<Token>();
                    token = token._Children[index];
                }
                return Maybe.Just(token);
            }

            private void Update()
            {
                Updating = true;
                try
                {
                    var listIndex = 0;
                    Token.Layout(this, null, 0, 0, 0, 0, ref listIndex);
                }
                finally
                {
                    Updating = false;
                }
            }

            internal void Refresh(Token changed)
            {
                Update();
                TokenContentChanged?.Invoke(this, new TokenEventArgs(changed));
            }
        }

        #endregion
    }
}
