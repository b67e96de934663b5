/*
 * Defines three alignment choices, left, center and right, as a plain enum.
 */
namespace TuffyLauncher.UI;

public enum Align { Left, Center, Right }
