/*
 * Holds one completion entry's image, display text, parent text, inserted code and payload.
 * Equality and hashing look only at Text and the Image reference, so two entries that differ only
 * in code or content count as the same dictionary key.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace LambdaGUI.Edition
{
    public struct CodeCompletionData : IEquatable<CodeCompletionData>
    {
        public readonly Image Image;
        public readonly String ParentText;
        public readonly String Text;
        public readonly String Code;
        public readonly Object Content;

        public CodeCompletionData(Image image, String parentText, String text, String code, Object content)
        {
            Image = image;
            ParentText = parentText;
            Text = text;
            Code = code;
            Content = content;
        }

        public Boolean Equals(CodeCompletionData other)
        {
            // Image is compared with ==, which for Image is reference equality. Two separately
            // loaded copies of the same picture are therefore unequal. Text must not be null, or
            // this throws.
            return Text.Equals(other.Text) && Image == other.Image;
        }

        public override Boolean Equals(Object obj)
        {
            return obj is CodeCompletionData && Equals((CodeCompletionData)obj);
        }

        public override Int32 GetHashCode()
        {
            // RuntimeHelpers.GetHashCode gives an identity hash for Image, matching the reference
            // comparison in Equals. It works even when Image is null.
            return (17 * 23 + Text.GetHashCode()) * 23 + RuntimeHelpers.GetHashCode(Image);
        }

        public override String ToString()
        {
            return Text;
        }
    }
}
