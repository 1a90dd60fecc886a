using LambdaGUI.Utils;
using System;

namespace LambdaGUI.Edition
{
    // Represents a completed edition of a text editor, as a new range of text and the new range of the selection.
    public struct EditionInfo
    {
        public readonly Range Edition;
        public readonly Range Selection;

        public EditionInfo(Range edition, Range selection)
        {
            // The selection must lie within the edited range; otherwise construction throws.
            if (!edition.Contains(selection))
                throw new ArgumentException("Edition must contain selection.");
            Edition = edition;
            Selection = selection;
        }

        /// <summary>
        /// Returns a copy with the same edited range, so the new selection is checked against it.
        /// </summary>
        public EditionInfo SetSelection(Range selection)
            => new EditionInfo(Edition, selection);
    }
}
