/*
 * Immutable pair of a colored code string and an optional EditionInfo, with value equality over
 * both parts. Both arguments must be non-null, which lets Equals, GetHashCode and the operators
 * use them without checks.
 */
using System;
using Utilities;
using TreeLanguage.Utils;

namespace LambdaGUI.Edition
{
	using LambdaGUI.Utils;

	public class TokenEditorControlData : IEquatable<TokenEditorControlData>
	{
        public readonly ColoredString Code;
        public readonly IMaybe<EditionInfo> EditionInfo;

        public TokenEditorControlData(ColoredString code, IMaybe<EditionInfo> editionInfo)
        {
            if (code == null)
                throw new ArgumentNullException(nameof(code));
            if (editionInfo == null)
                throw new ArgumentNullException(nameof(editionInfo));
            Code = code;
            EditionInfo = editionInfo;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TokenEditorControlData);
        }

        public bool Equals(TokenEditorControlData other)
        {
            if (ReferenceEquals(this, other))
                return true;
            // Cast to object so the null test does not call the overloaded == operator, which
            // would call back into Equals.
            if ((object)other == null)
                return false;
            return Code.Equals(other.Code) && EditionInfo.Equals(other.EditionInfo);
        }

        public override int GetHashCode()
        {
            // unchecked(17 * 31) is the constant 527, so the hash is (527 + hash of Code) * 31 +
            // hash of EditionInfo, built from the same two parts Equals compares.
            return (unchecked(17 * 31) + Code.GetHashCode()) * 31 + EditionInfo.GetHashCode();
        }

        public static bool operator ==(TokenEditorControlData d1, TokenEditorControlData d2)
        {
            // Two nulls are equal, and a null never equals an instance; otherwise Equals decides.
            if ((object)d1 == null)
                return (object)d2 == null;
            return d1.Equals(d2);
        }

        public static bool operator !=(TokenEditorControlData d1, TokenEditorControlData d2)
        {
            return !(d1 == d2);
        }
    }
}
