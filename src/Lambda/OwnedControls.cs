/*
 * Pairs an owner object with a set of task control flags and decides which actions a given caller
 * may take. Most checks need two things: the caller must be the same object as Owner, and the
 * matching flag must be set. Because both operands are typed object, the owner test is a reference
 * comparison. Equality compares the owner by reference and the flags by value.
 */
namespace LambdaGUI.Lambda
{
  public class OwnedControls
  {
    public readonly object Owner;
    public readonly TreeLanguage.Utils.TaskControls Controls;

    public OwnedControls(object owner, TreeLanguage.Utils.TaskControls controls)
    {
      Owner = owner;
      Controls = controls;
    }

    /// <summary>
    /// A control set that is exactly AllowRestore lets any caller play. Otherwise only the owner
    /// may play, and only when AllowDebug is set.
    /// </summary>
    public bool CanPlay(object owner) => Controls == TreeLanguage.Utils.TaskControls.AllowRestore || Owner == owner && Controls.HasFlag(TreeLanguage.Utils.TaskControls.AllowDebug);
    /// <summary>
    /// Since | binds tighter than &amp;&amp;, the owner test applies to both the debug and the pause
    /// permission.
    /// </summary>
    public bool CanPlayOrPause(object owner) => Controls == TreeLanguage.Utils.TaskControls.AllowRestore || Owner == owner && Controls.HasFlag(TreeLanguage.Utils.TaskControls.AllowDebug) | Controls.HasFlag(TreeLanguage.Utils.TaskControls.AllowPause);
    /// <summary>
    /// Since | binds tighter than &amp;&amp;, only the owner may resume or pause.
    /// </summary>
    public bool CanResumeOrPause(object owner) => Owner == owner && Controls.HasFlag(TreeLanguage.Utils.TaskControls.AllowDebug) | Controls.HasFlag(TreeLanguage.Utils.TaskControls.AllowPause);
    public bool CanStop(object owner) => owner == Owner && Controls.HasFlag(TreeLanguage.Utils.TaskControls.AllowStop);
    public bool CanPause(object owner) => owner == Owner && Controls.HasFlag(TreeLanguage.Utils.TaskControls.AllowPause);

    /// <summary>
    /// Owner is compared by reference and Controls by value. A null argument gives false.
    /// </summary>
    public bool Equals(OwnedControls other)
    {
      return other != null && other.Owner == Owner && other.Controls == Controls;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as OwnedControls);
    }

    /// <summary>
    /// When x is null, the result is true only if y is also null. Otherwise this defers to Equals,
    /// which returns false for a null y.
    /// </summary>
    public static bool operator ==(OwnedControls x, OwnedControls y)
    {
      if (x is null)
        return y is null;
      return x.Equals(y);
    }

    public static bool operator !=(OwnedControls x, OwnedControls y) => !(x == y);
  }
}
