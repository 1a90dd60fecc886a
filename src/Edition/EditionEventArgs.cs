/*
 * Event data for editing: one class carries whether the edit will be committed and its parsed
 * value, the other carries code that a handler may change.
 */
using System;
using Utilities;
using TreeLanguage.Utils;

namespace LambdaGUI.Edition
{
    using System.Windows.Forms;
    using TreeLanguage.Core.Runtime;

    public class BeforeStopEditingEventArgs : EventArgs
    {
        public bool WillCommit { get; }
        public object Parsed { get; }

        public BeforeStopEditingEventArgs(bool willCommit, object parsed)
        {
            WillCommit = willCommit;
            Parsed = parsed;
        }
    }

    public class BeforeParseEventArgs : EventArgs
    {
        /// <summary>
        /// Settable, unlike the other properties here, so a handler can swap in different code.
        /// </summary>
        public string Code { get; set; }

        public BeforeParseEventArgs(string code)
        {
            Code = code;
        }
    }
}
