/*
 * Builds completion items that are either a plain entry or a category paired with one child entry.
 * MakeGroups folds a sequence of these into a map. Each category key points to the list of its
 * children, and each plain entry maps to Nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Utilities;

namespace LambdaGUI.Edition
{
    public struct CodeCompletionItem
    {
        public readonly CodeCompletionData Data;
        public readonly IMaybe<CodeCompletionData> SubData;

        public CodeCompletionItem(CodeCompletionData data, IMaybe<CodeCompletionData> subData)
        {
            Data = data;
            SubData = subData;
        }

        public CodeCompletionItem(Image image, String text, String code, Object content)
            : this(new CodeCompletionData(image, text, text, code, content), Maybe.Nothing<CodeCompletionData>())
        { }

        /// <summary>
        /// Creates the category half with empty code and null content. The child half carries the
        /// real code and content, and its ParentText is leftText followed directly by rightText,
        /// e.g. "List" and "Add" give "ListAdd".
        /// </summary>
        public CodeCompletionItem(Image leftImage, Image rightImage, String leftText, String rightText, String code, Object content)
            : this(new CodeCompletionData(leftImage, leftText, leftText, "", null),
            Maybe.Just(new CodeCompletionData(rightImage, leftText + rightText, rightText, code, content)))
        { }
    }

    public static class CodeCompletionItemExtensions
    {
        public static IReadOnlyDictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> MakeGroups(this IEnumerable<CodeCompletionItem> items)
        {
            Dictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>> builder =
                new Dictionary<CodeCompletionData, IMaybe<List<CodeCompletionData>>>();

            foreach (CodeCompletionItem item in items)
            {
                item.SubData.Do(subData =>
                {
                    // The first child seen for a category creates its list. Later children with an
                    // equal Data, meaning the same text and image, join the same list.
                    if (!builder.TryGetValue(item.Data, out IMaybe<List<CodeCompletionData>> subItems))
                        builder[item.Data] = subItems = Maybe.Just(new List<CodeCompletionData>());
                    // A key already stored as Nothing was added by a plain item. Adding a child
                    // under it throws ArgumentException instead of turning the entry into a
                    // category.
                    subItems.ElseThrow(() => new ArgumentException(String.Format("Item '{0}' is both a category and an item.", item.Data))).Add(subData);
                })
                .ElseDo(() => builder.Add(item.Data, Maybe.Nothing<List<CodeCompletionData>>()));
            }

            return builder;
        }
    }
}
