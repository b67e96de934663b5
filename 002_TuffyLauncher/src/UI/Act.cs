namespace TuffyLauncher.UI;

/// <summary>
/// None is zero, so default(Act) and unset fields mean no action.
/// </summary>
public enum Act {
    None, Up, Down, Left, Right, Ok, Back,
    TabPrev, TabNext, Play, Defaults, Context,
}
