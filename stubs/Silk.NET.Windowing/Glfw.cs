// Stand-in for Silk.NET.Windowing and Silk.NET.Input (no registry here serves them): the GLFW 3.3
// calls that the window and input replacements make, through DllImport of the system's libglfw.
using System.Runtime.InteropServices;

namespace Silk.NET.Windowing;

/// <summary>
/// Wraps each GLFW function as a static extern call. Windows, monitors and contexts pass as raw
/// nint handles, and joysticks as int ids. Returned strings come back as UTF-8 pointers that the
/// caller converts with Marshal. GLFW keeps only a function pointer to each callback delegate, so a
/// caller must hold the delegate in a field for as long as the callback stays set, or the collector
/// may free it. Only the Linux name libglfw.so.3 is tried, whereas Silk.NET's own GLFW binding also
/// resolves the Windows and macOS library names.
/// </summary>
internal static unsafe class Glfw
{
    private const string Lib = "libglfw.so.3";

    public const int Visible = 0x20004, Decorated = 0x20005, Resizable = 0x20003, Iconified = 0x20002, Maximized = 0x20008;
    public const int ClientApi = 0x22001, VersionMajor = 0x22002, VersionMinor = 0x22003, ForwardCompat = 0x22006,
        Profile = 0x22008, OpenGLApi = 0x30001, OpenGLESApi = 0x30002, CoreProfile = 0x32001, CompatProfile = 0x32002;
    public const int Press = 1, Release = 0, Connected = 0x40001;

    [StructLayout(LayoutKind.Sequential)]
    public struct VideoMode { public int Width, Height, Red, Green, Blue, Refresh; }

    [StructLayout(LayoutKind.Sequential)]
    public struct Image { public int Width, Height; public byte* Pixels; }

    [StructLayout(LayoutKind.Sequential)]
    public struct GamepadState { public fixed byte Buttons[15]; public fixed float Axes[6]; }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void KeyCallback(nint w, int key, int scancode, int action, int mods);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void CursorCallback(nint w, double x, double y);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ButtonCallback(nint w, int button, int action, int mods);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ScrollCallback(nint w, double x, double y);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void DropCallback(nint w, int count, byte** paths);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void JoystickCallback(int jid, int evt);

    [DllImport(Lib)] public static extern int glfwInit();
    [DllImport(Lib)] public static extern void glfwWindowHint(int hint, int value);
    [DllImport(Lib)] public static extern nint glfwCreateWindow(int w, int h, [MarshalAs(UnmanagedType.LPUTF8Str)] string title, nint monitor, nint share);
    [DllImport(Lib)] public static extern void glfwDestroyWindow(nint w);
    [DllImport(Lib)] public static extern void glfwMakeContextCurrent(nint w);
    [DllImport(Lib)] public static extern nint glfwGetCurrentContext();
    [DllImport(Lib)] public static extern void glfwSwapInterval(int interval);
    [DllImport(Lib)] public static extern void glfwSwapBuffers(nint w);
    [DllImport(Lib)] public static extern nint glfwGetProcAddress([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Lib)] public static extern void glfwPollEvents();
    [DllImport(Lib)] public static extern void glfwWaitEvents();
    [DllImport(Lib)] public static extern int glfwWindowShouldClose(nint w);
    [DllImport(Lib)] public static extern void glfwSetWindowShouldClose(nint w, int value);
    [DllImport(Lib)] public static extern void glfwGetWindowSize(nint w, out int width, out int height);
    [DllImport(Lib)] public static extern void glfwSetWindowSize(nint w, int width, int height);
    [DllImport(Lib)] public static extern void glfwGetFramebufferSize(nint w, out int width, out int height);
    [DllImport(Lib)] public static extern void glfwGetWindowPos(nint w, out int x, out int y);
    [DllImport(Lib)] public static extern void glfwSetWindowPos(nint w, int x, int y);
    [DllImport(Lib)] public static extern void glfwIconifyWindow(nint w);
    [DllImport(Lib)] public static extern void glfwRestoreWindow(nint w);
    [DllImport(Lib)] public static extern void glfwMaximizeWindow(nint w);
    [DllImport(Lib)] public static extern int glfwGetWindowAttrib(nint w, int attrib);
    [DllImport(Lib)] public static extern void glfwSetWindowAttrib(nint w, int attrib, int value);
    [DllImport(Lib)] public static extern void glfwSetWindowMonitor(nint w, nint monitor, int x, int y, int width, int height, int refresh);
    [DllImport(Lib)] public static extern nint glfwGetWindowMonitor(nint w);
    [DllImport(Lib)] public static extern nint glfwGetPrimaryMonitor();
    [DllImport(Lib)] public static extern VideoMode* glfwGetVideoMode(nint monitor);
    [DllImport(Lib)] public static extern void glfwGetMonitorPos(nint monitor, out int x, out int y);
    [DllImport(Lib)] public static extern nint glfwGetMonitorName(nint monitor);
    [DllImport(Lib)] public static extern void glfwSetWindowIcon(nint w, int count, Image* images);
    [DllImport(Lib)] public static extern nint glfwSetKeyCallback(nint w, KeyCallback cb);
    [DllImport(Lib)] public static extern nint glfwSetCursorPosCallback(nint w, CursorCallback cb);
    [DllImport(Lib)] public static extern nint glfwSetMouseButtonCallback(nint w, ButtonCallback cb);
    [DllImport(Lib)] public static extern nint glfwSetScrollCallback(nint w, ScrollCallback cb);
    [DllImport(Lib)] public static extern nint glfwSetDropCallback(nint w, DropCallback cb);
    [DllImport(Lib)] public static extern nint glfwSetJoystickCallback(JoystickCallback cb);
    [DllImport(Lib)] public static extern int glfwGetKey(nint w, int key);
    [DllImport(Lib)] public static extern nint glfwGetClipboardString(nint w);
    [DllImport(Lib)] public static extern void glfwSetClipboardString(nint w, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    [DllImport(Lib)] public static extern int glfwJoystickIsGamepad(int jid);
    [DllImport(Lib)] public static extern int glfwGetGamepadState(int jid, GamepadState* state);
    [DllImport(Lib)] public static extern nint glfwGetGamepadName(int jid);
}
