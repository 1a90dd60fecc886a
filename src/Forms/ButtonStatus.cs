/*
 * Immutable pairing of a text with an action, both fixed by the constructor.
 */
using System;

namespace LambdaGUI.Forms
{
    public class ButtonStatus
    {
        public string Text { get; }

        public Action Action { get; }

        public ButtonStatus(string text, Action action) => (Text, Action) = (text, action);
    }
}
