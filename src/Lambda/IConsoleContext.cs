using System;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;

namespace LambdaGUI.Lambda
{
    /// <summary>
    /// The context of one console run: the project it runs in, the window that edits it, and the
    /// converter of its values. ExtraInfo is that of the last term prepared.
    /// </summary>
    public interface IConsoleContext : IContext, IDisposable
    {
        ILambdaProject Project { get; }
        Forms.ITopElementEditor Editor { get; }
        IConverter Converter { get; }
        IExtraInfo ExtraInfo { get; }
        RunInfo PrepareToRun(ILambdaTerm term);
    }
}
