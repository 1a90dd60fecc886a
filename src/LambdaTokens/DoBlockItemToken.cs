using System;
using System.Collections.Generic;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;
using LambdaGUI.LambdaTokens.Parsing;

namespace LambdaGUI.LambdaTokens
{
    // DoBlockItems themselves are represented by a LambdaTokenContainer since their hierarchy in the syntax tree isn't that of any other kind of LambdaToken.
    public abstract class DoBlockItemToken : LambdaTokenContainer
    {
        public readonly DoBlockTermToken DoBlockToken;

        // The item's implementation.
        public IDoBlockItem Item { get { return (IDoBlockItem)Element; } }

        /// <summary>
        /// DoBlockToken is the block that holds this line; edits that add, remove or move whole
        /// lines are forwarded to it.
        /// </summary>
        public DoBlockItemToken(EnvironmentManager.Page<ICodedTopElement> envPage, DoBlockTermToken doBlockToken, IDoBlockItem item)
            : base(envPage, item)
        {
            DoBlockToken = doBlockToken;
        }

        /// <summary>
        /// Parse attempts run in order: blank text, several lines, one line, then a plain string
        /// when the line's term has the json string type.
        /// </summary>
        public override IErrorMonad Parse(string code)
        {
            // Whitespace-only text becomes a blank item instead of a syntax error.
            if (string.IsNullOrWhiteSpace(code))
            {
                // Blank line.
                return ErrorMonad.Unit<ITermDoBlockItem>(
                    TermGenerator.CreateBlankDoBlockItem(EnvPage.Generator.Term));
            }

            // Try to parse as multiple lines.
            return ErrorMonad.Try<object>(() => IndentLambdaCompiler.CompileDoBlockItems(EnvPage.Generator, code))
                .Or(_ => ErrorMonad.Try(() => IndentLambdaCompiler.CompileDoBlockItem(EnvPage.Generator, code)))
                .Or(_ =>
                {
                    // Allow using raw text as json string... I'm pretty lazy but this should make things a tiny bit more convenient.
                    var noneItem = Item as INoneDoBlockItem;
                    // The raw-text fallback only applies when the current item has no output and
                    // the type info of its term is a named type equal to the json string type.
                    if (noneItem != null && EnvPage.EnvManager.Environment.ExtraInfo.TermInfos.TryGetValue(noneItem.Term, out var info) &&
                        info.IndependentType is NamedType named && named.Name == BuiltInTypes.JsonString.ToString())
                    {
                        return ErrorMonad.Unit<ILambdaTerm>(EnvPage.Generator.Term.CreateString(code));
                    }
                    else
                    {
                        // Every attempt failed, so this message is what the user sees.
                        return ErrorMonad.Error<IReadOnlyList<IDoBlockItem>>(new Exception("Invalid syntax. If this is a string, make sure it is wrapped in double quotes."));
                    }
                })
                .ToError();
        }
    }
}
