/*
 * Wraps a LambdaRunner for a Windows Forms interface. It exposes the runner's owner, its available
 * controls, the two combined as OwnedControls, and a task state derived from them. All of these
 * are property sources synchronized to a WindowsFormsSynchronizationContext. The class also
 * forwards stack changes, evaluation, resume, pause and stop to the runner. While an evaluation
 * runs, the owner's form refuses closes started by the user. The handler is detached in a finally
 * block, so it comes off whether the evaluation completes, throws or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Utilities;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using System.Windows.Forms;
using TreeLanguage.Languages;

namespace LambdaGUI.Lambda
{
  public class UILambdaRunner
  {
    public readonly IPropertySource<object> RunnerOwnerProperty;
    public readonly IPropertySource<TaskControls> AvailableControlsProperty;
    public readonly IPropertySource<TaskState> TaskStateProperty;
    public readonly IPropertySource<OwnedControls> OwnedControlsProperty;

    /// <summary>
    /// Raised directly from the runner's StackChanged event. Unlike the property sources, it is not
    /// marshalled through the synchronization context.
    /// </summary>
    public event EventHandler StackChangedAsync;

    public CancellationToken CancellationToken => Runner.CancellationToken;
    public IEnumerable<IStackActionSource> SourceStack => Runner.SourceStack;
    public IEnumerable<IStackAction<ILambdaValue>> LambdaStackList => Runner.LambdaStackList;
    public ICountable<StackItem> StackList => Runner.StackList;

    public object RunnerOwner => RunnerOwnerProperty.Value;
    public TaskControls AvailableControls => AvailableControlsProperty.Value;
    public TaskState TaskState => TaskStateProperty.Value;
    public OwnedControls OwnedControls => OwnedControlsProperty.Value;

    private readonly LambdaRunner Runner = new LambdaRunner();

    public UILambdaRunner(Control syncControl)
    {
      var runnerOwnerProperty = PropertySource.FromProperty(() => Runner.RunnerOwner);
      var availableControlsProperty = PropertySource.FromProperty(() => Runner.AvailableControls);
      var syncContext = new WindowsFormsSynchronizationContext();

      RunnerOwnerProperty = runnerOwnerProperty.Synchronize(syncContext);
      AvailableControlsProperty = availableControlsProperty.Synchronize(syncContext);
      // The unsynchronized sources are merged first and the merged result is synchronized once.
      // That way each OwnedControls is built from the runner's values and then delivered through
      // the same context as the other properties.
      OwnedControlsProperty = PropertySource.Merge(runnerOwnerProperty, availableControlsProperty, (o, ac) => new OwnedControls(o, ac)).Synchronize(syncContext);
      // Derived from the synchronized controls, so it changes on the interface thread like them.
      TaskStateProperty = AvailableControlsProperty.Select(ac => ac.AsState());

      Runner.StackChanged += Runner_StackChanged;
    }

    private void Runner_StackChanged(object sender, EventArgs e)
    {
      OnStackChangedAsync(e);
    }

    protected void OnStackChangedAsync(EventArgs e)
    {
      StackChangedAsync?.Invoke(this, e);
    }

    /// <summary>
    /// Cancels only closes with reason UserClosing. Closes for any other reason still go ahead.
    /// </summary>
    private static void PreventFormClose(object sender, FormClosingEventArgs e)
    {
      if (e.CloseReason == CloseReason.UserClosing)
        e.Cancel = true;
    }

    public virtual async Task<ILambdaValue> EvaluateAsync(IStackAction<ILambdaValue> stackMonad, Control owner, IContext context, bool debug, bool logStartEnd)
    {
      // Starts as Nothing, so the finally block has a valid value to act on even if FindForm
      // throws.
      IMaybe<Form> maybeForm = Maybe.Nothing<Form>();

      try
      {
        // A control that is not placed on a form gives Nothing, and then no handler is attached or
        // removed.
        maybeForm = owner.FindForm().WhenNotNull();
        maybeForm.Do(form => form.FormClosing += PreventFormClose);
        return await Runner.EvaluateAsync(stackMonad, owner, context, debug, logStartEnd);
      }
      finally
      {
        maybeForm.Do(form => form.FormClosing -= PreventFormClose);
      }
    }

    public void Resume(bool debug = false)
    {
      Runner.Resume(debug);
    }

    public void Pause()
    {
      Runner.Pause();
    }

    public void Stop()
    {
      Runner.Stop();
    }
  }
}
