/*
 * Lists five device kinds: keyboard, mouse and three console-named entries.
 */
namespace TuffyLauncher.UI;

public enum Device { Keyboard, Mouse, Xbox, PlayStation, Nintendo }
