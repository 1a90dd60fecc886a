using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core;
using Utilities;
using LambdaGUI.Utils;

namespace LambdaGUI.LambdaTokens
{
    /// <summary>
    /// Shows a named region of a do block, either collapsed into one comment-colored line or
    /// expanded with its items between $regionstart and $regionend marker lines.
    /// </summary>
    public class RegionDoBlockItemToken : DoBlockItemToken
    {
        private readonly RegionData RegionData;
        private readonly Lazy<ILambdaTerm> TypableTerm;
        public readonly DoBlockRegion Region;

        public RegionDoBlockItemToken(EnvironmentManager.Page<ICodedTopElement> envPage, DoBlockTermToken doBlockToken, DoBlockRegion region)
            : base(envPage, doBlockToken, region.Start)
        {
            Region = region;
            RegionData = region.GetData();
            // Computed on first request and then cached; yields null when the region cannot
            // produce a typable term.
            TypableTerm = new Lazy<ILambdaTerm>(() =>
            {
                if (!Region.CanGetTypableTerm)
                    return null;

                return Region.GetTypableTerm();
            });

            // Region display style is a certain mess, since the region is displayed on its own but its contents are part of the outer do block.
            // The DoBlockRegion object doesn't "own" its contents; they're owned by the parent DoBlockTerm, which owns all of its do block items.

            // It would be more thorough to allow the region token to "own" its do block items contents and integrate them with the syntax tree directly.
            // But because the API would be more complicated and not really worth it at the moment, I just take the path of least resistance.

            // That's why there are a few hacks in the implementation here to make it seem more cohesive.

            if (RegionData.Collapsed)
            {
                // The contents are a part of 'text', even though they are actually a separate token.
                SetContent(new Dummy.Token.ContentUnion(
                    new ColoredString(RegionData.Name + GetOutputText(region), (byte)LambdaColor.Comment),
                    CreateChildTokens().ToCountable(),
                    Dummy.Token.ContentMode.Text));

                // The tooltip displays the name.
            }
            else
            {
                // The contents are displayed within this token.
                SetChildren(CreateChildTokens().ToCountable());
            }
        }

        /// <summary>
        /// Builds the " → name" suffix for a collapsed region from the outputs of its last item,
        /// e.g. outputs a and b give " → a, b". Unnamed outputs show as "?", and an empty region or
        /// a last item without outputs gives an empty string.
        /// </summary>
        private static string GetOutputText(DoBlockRegion region)
        {
            if (region.Contents.Count > 0)
            {
                var last = region.Contents[region.Contents.Count - 1];

                if (last is ISingleDoBlockItem single)
                {
                    return " → " + single.Parameter.Name.Else("?");
                }
                else if (last is IManyDoBlockItem many)
                {
                    return " → " + Strings.Join(many.Parameters.Select(p => p.Name.Else("?")), ", ");
                }
            }
            return "";
        }

        protected override string GetToolTipHeader()
        {
            return RegionData.Name;
        }

        public override ILambdaTerm GetTypableTerm()
        {
            return TypableTerm.Value;
        }

        /// <summary>
        /// Lazily yields the start marker line, then one token per contained item, then the end
        /// marker line. Items are built by the shared factory with this token's EnvPage and
        /// DoBlockToken.
        /// </summary>
        private IEnumerable<Dummy.Token> CreateChildTokens()
        {
            // All the do block items in the region.
            // As is the case in general, the first line starts at the same line as the token itself.

            yield return new Dummy.Token(new Dummy.Token.ContentUnion(
                ColoredString.Empty,
                Countable.Units<Dummy.Token>(
                    new Dummy.Token(new ColoredString("$regionstart " + Region.Start.Data, (byte)LambdaColor.Comment)),
                    new Dummy.LineBreakToken(item: new Dummy.Token())),
                Dummy.Token.ContentMode.Text));

            using (var contents = Region.Contents.GetEnumerator())
            {
                // The first item gets no line break of its own because the start marker already
                // ends with one; each later item is wrapped in a line break so it starts a new
                // line.
                if (contents.MoveNext())
                {
                    yield return TermDoBlockItemToken.Create(EnvPage, DoBlockToken, contents.Current);

                    while (contents.MoveNext())
                    {
                        var item = TermDoBlockItemToken.Create(EnvPage, DoBlockToken, contents.Current);
                        yield return new LambdaGUI.Dummy.LineBreakToken(item: item);
                    }
                }
            }

            // The end marker is wrapped in a line break so it always starts on its own line, even
            // for an empty region.
            yield return new Dummy.Token(new Dummy.Token.ContentUnion(
                ColoredString.Empty,
                Countable.Unit(new LambdaGUI.Dummy.LineBreakToken(item:
                    new Dummy.Token(new ColoredString("$regionend", (byte)LambdaColor.Comment)))),
                Dummy.Token.ContentMode.Text));
        }
    }
}
