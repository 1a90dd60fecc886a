/*
 * Gives child-owning tokens the hooks that LambdaToken calls when a child is edited, after the
 * child has checked the options returned by GetChildOptions. Each default grants no options and
 * parses a child as a plain term. The defaults throw NotSupportedException for every structural
 * edit and report no role. Subclasses override only the operations they support.
 */
using LambdaGUI.Dummy;
using LambdaGUI.Utils;
using System;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using Utilities;
using TL = TreeLanguage.Core;

namespace LambdaGUI.LambdaTokens
{
    public abstract class LambdaTokenContainer : LambdaToken
    {
        public LambdaTokenContainer(Page<ICodedTopElement> envPage, ICodedElement element)
            : base(envPage, element)
        {

        }

        public LambdaTokenContainer(Page<ICodedTopElement> envPage, ICodedElement element, ICountable<LambdaToken> children)
            : base(envPage, element, children)
        {

        }

        /// <summary>
        /// Whatever is returned here becomes the child's Options unless a RegionDoBlockItemToken
        /// lies above it. None makes the child reject each edit before any hook below is reached.
        /// </summary>
        public virtual TokenOptions GetChildOptions(LambdaToken child)
        {
            return Dummy.TokenOptions.None;
        }

        /// <summary>
        /// The default calls child.ParseTerm, not child.Parse, because child.Parse calls back into
        /// ParseChild and would recurse forever.
        /// </summary>
        public virtual IErrorMonad ParseChild(LambdaToken child, string code)
        {
            return child.ParseTerm(code);
        }

        public virtual void ReplaceChild(LambdaToken child, object element, ref bool allowInsert)
        {
            throw new NotSupportedException("Child replacement is not supported.");
        }

        public virtual void InsertBeforeChild(LambdaToken child)
        {
            throw new NotSupportedException("Child insertion before is not supported.");
        }

        public virtual void InsertAfterChild(LambdaToken child)
        {
            throw new NotSupportedException("Child insertion after is not supported.");
        }

        public virtual void InsertHorizontallyBeforeChild(LambdaToken child)
        {
            throw new NotSupportedException("Child horizontal insertion before is not supported.");
        }

        public virtual void InsertHorizontallyAfterChild(LambdaToken child)
        {
            throw new NotSupportedException("Child horizontal insertion after is not supported.");
        }

        public virtual void RemoveChild(LambdaToken child)
        {
            throw new NotSupportedException("Child removal is not supported.");
        }

        public virtual void MoveChild(LambdaToken child, bool forward)
        {
            throw new NotSupportedException("Child moving is not supported");
        }

        /// <summary>
        /// The role becomes the child's tooltip title and, for placeholders, the bracketed text
        /// they display.
        /// </summary>
        public virtual IMaybe<string> GetChildRole(LambdaToken child)
        {
            return Maybe.Nothing<string>();
        }
    }
}
