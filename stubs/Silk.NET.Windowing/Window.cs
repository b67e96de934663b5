// Stand-in for Silk.NET.Windowing (no registry here serves it): the window the launcher opens, over
// GLFW, with only the members the launcher calls. Silk.NET.OpenGL's CreateOpenGL works on it
// because it is an IGLContextSource.
using System.Runtime.InteropServices;
using Silk.NET.Core;
using Silk.NET.Core.Contexts;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

/// <summary>
/// Window.Create only stores the options. Initialize then starts GLFW, turns the options into
/// window hints, opens the window, makes its GlfwContext current and sets the swap interval, so
/// each member that passes Handle to GLFW needs Initialize to have run. DoEvents pumps GLFW, which
/// runs the drop and input callbacks, and then raises Polled for the input context's pads. Dispose
/// destroys the window and zeroes Handle, after which IsClosing reads true.
/// </summary>
public enum ContextAPI { None, OpenGL, OpenGLES }
public enum ContextProfile { Core, Compatability }
[Flags] public enum ContextFlags { Default = 0, Debug = 1, ForwardCompatible = 2 }
public enum WindowState { Normal, Minimized, Maximized, Fullscreen }
public enum WindowBorder { Resizable, Fixed, Hidden }

public readonly record struct APIVersion(int MajorVersion, int MinorVersion);

public readonly record struct GraphicsAPI(ContextAPI API, ContextProfile Profile, ContextFlags Flags, APIVersion Version);

public struct WindowOptions
{
    public string Title;
    public Vector2D<int> Size;
    public GraphicsAPI API;
    public bool VSync;
    /// <summary>
    /// This stub never reads this field, because it has no render loop of its own. In Silk.NET the
    /// window swaps buffers after each Render event when this is set, so here the caller has to
    /// call SwapBuffers itself.
    /// </summary>
    public bool ShouldSwapAutomatically;
    public bool IsEventDriven;
    public bool IsVisible;

    public static WindowOptions Default => new()
    {
        Title = "Silk.NET Window", Size = new Vector2D<int>(1280, 720), IsVisible = true, VSync = true,
        ShouldSwapAutomatically = true,
        API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.Default, new APIVersion(3, 3)),
    };
}

public interface IMonitor
{
    string Name { get; }
    Rectangle<int> Bounds { get; }
}

public interface IWindow : IGLContextSource, IDisposable
{
    bool IsClosing { get; }
    Vector2D<int> Size { get; set; }
    Vector2D<int> FramebufferSize { get; }
    Vector2D<int> Position { get; set; }
    WindowState WindowState { get; set; }
    WindowBorder WindowBorder { get; set; }
    IMonitor? Monitor { get; }
    event Action<string[]>? FileDrop;
    void Initialize();
    void DoEvents();
    void Close();
    void SetWindowIcon(ref RawImage icon);
}

public static class Window
{
    public static IWindow Create(WindowOptions options) => new GlfwWindow(options);
}

public static class Monitor
{
    /// <summary>The primary monitor; the window is only asked for the signature's sake.</summary>
    public static IMonitor GetMainMonitor(IWindow? window) => new GlfwMonitor(Glfw.glfwGetPrimaryMonitor());
}

internal sealed unsafe class GlfwMonitor(nint handle) : IMonitor
{
    public string Name => Marshal.PtrToStringUTF8(Glfw.glfwGetMonitorName(handle)) ?? "";

    public Rectangle<int> Bounds
    {
        get
        {
            if (handle == 0) return new Rectangle<int>(0, 0, 960, 544);
            Glfw.glfwGetMonitorPos(handle, out var x, out var y);
            var mode = Glfw.glfwGetVideoMode(handle);
            return new Rectangle<int>(x, y, mode->Width, mode->Height);
        }
    }
}

internal sealed unsafe class GlfwWindow : IWindow
{
    private readonly WindowOptions options;
    private Glfw.DropCallback? drop;
    internal nint Handle;

    /// <summary>After each DoEvents, for the input context to read the pads.</summary>
    internal event Action? Polled;
    public event Action<string[]>? FileDrop;

    public GlfwWindow(WindowOptions options) => this.options = options;

    public IGLContext? GLContext { get; private set; }

    public void Initialize()
    {
        if (Glfw.glfwInit() == 0) throw new InvalidOperationException("GLFW could not start (is there a display?)");
        var api = options.API;
        Glfw.glfwWindowHint(Glfw.Visible, options.IsVisible ? 1 : 0);
        Glfw.glfwWindowHint(Glfw.ClientApi, api.API == ContextAPI.OpenGLES ? Glfw.OpenGLESApi : Glfw.OpenGLApi);
        Glfw.glfwWindowHint(Glfw.VersionMajor, api.Version.MajorVersion);
        Glfw.glfwWindowHint(Glfw.VersionMinor, api.Version.MinorVersion);
        Glfw.glfwWindowHint(Glfw.Profile, api.Profile == ContextProfile.Core ? Glfw.CoreProfile : Glfw.CompatProfile);
        Glfw.glfwWindowHint(Glfw.ForwardCompat, api.Flags.HasFlag(ContextFlags.ForwardCompatible) ? 1 : 0);
        Handle = Glfw.glfwCreateWindow(options.Size.X, options.Size.Y, options.Title ?? "", 0, 0);
        if (Handle == 0) throw new InvalidOperationException($"GLFW could not open an OpenGL {api.Version.MajorVersion}.{api.Version.MinorVersion} window");
        GLContext = new GlfwContext(this);
        GLContext.MakeCurrent();
        Glfw.glfwSwapInterval(options.VSync ? 1 : 0);
        drop = (_, count, paths) =>
        {
            var list = new string[count];
            for (var i = 0; i < count; i++) list[i] = Marshal.PtrToStringUTF8((nint)paths[i]) ?? "";
            FileDrop?.Invoke(list);
        };
        Glfw.glfwSetDropCallback(Handle, drop);
    }

    public bool IsClosing => Handle == 0 || Glfw.glfwWindowShouldClose(Handle) != 0;

    public void DoEvents()
    {
        if (options.IsEventDriven) Glfw.glfwWaitEvents();
        else Glfw.glfwPollEvents();
        Polled?.Invoke();
    }

    public void Close() => Glfw.glfwSetWindowShouldClose(Handle, 1);

    public Vector2D<int> Size
    {
        get { Glfw.glfwGetWindowSize(Handle, out var w, out var h); return new(w, h); }
        set => Glfw.glfwSetWindowSize(Handle, value.X, value.Y);
    }

    public Vector2D<int> FramebufferSize
    {
        get { Glfw.glfwGetFramebufferSize(Handle, out var w, out var h); return new(w, h); }
    }

    public Vector2D<int> Position
    {
        get { Glfw.glfwGetWindowPos(Handle, out var x, out var y); return new(x, y); }
        set => Glfw.glfwSetWindowPos(Handle, value.X, value.Y);
    }

    public WindowState WindowState
    {
        get => Glfw.glfwGetWindowMonitor(Handle) != 0 ? WindowState.Fullscreen
            : Glfw.glfwGetWindowAttrib(Handle, Glfw.Iconified) != 0 ? WindowState.Minimized
            : Glfw.glfwGetWindowAttrib(Handle, Glfw.Maximized) != 0 ? WindowState.Maximized : WindowState.Normal;
        set
        {
            switch (value)
            {
                case WindowState.Minimized: Glfw.glfwIconifyWindow(Handle); break;
                case WindowState.Maximized: Glfw.glfwMaximizeWindow(Handle); break;
                case WindowState.Fullscreen:
                    var b = Silk.NET.Windowing.Monitor.GetMainMonitor(this).Bounds;
                    Glfw.glfwSetWindowMonitor(Handle, Glfw.glfwGetPrimaryMonitor(), 0, 0, b.Size.X, b.Size.Y, -1);
                    break;
                default: Glfw.glfwRestoreWindow(Handle); break;
            }
        }
    }

    public WindowBorder WindowBorder
    {
        get => Glfw.glfwGetWindowAttrib(Handle, Glfw.Decorated) == 0 ? WindowBorder.Hidden
            : Glfw.glfwGetWindowAttrib(Handle, Glfw.Resizable) != 0 ? WindowBorder.Resizable : WindowBorder.Fixed;
        set
        {
            Glfw.glfwSetWindowAttrib(Handle, Glfw.Decorated, value == WindowBorder.Hidden ? 0 : 1);
            Glfw.glfwSetWindowAttrib(Handle, Glfw.Resizable, value == WindowBorder.Resizable ? 1 : 0);
        }
    }

    /// <summary>The monitor of a fullscreen window; null for a window on the desktop.</summary>
    public IMonitor? Monitor => Glfw.glfwGetWindowMonitor(Handle) is var m and not 0 ? new GlfwMonitor(m) : null;

    public void SetWindowIcon(ref RawImage icon)
    {
        fixed (byte* p = icon.Pixels.Span)
        {
            var img = new Glfw.Image { Width = icon.Width, Height = icon.Height, Pixels = p };
            Glfw.glfwSetWindowIcon(Handle, 1, &img);
        }
    }

    public void Dispose()
    {
        if (Handle != 0) Glfw.glfwDestroyWindow(Handle);
        Handle = 0;
    }
}

internal sealed class GlfwContext(GlfwWindow window) : IGLContext
{
    public nint Handle => window.Handle;
    public IGLContextSource? Source => window;
    public bool IsCurrent => Glfw.glfwGetCurrentContext() == window.Handle;
    public void SwapInterval(int interval) => Glfw.glfwSwapInterval(interval);
    public void SwapBuffers() => Glfw.glfwSwapBuffers(window.Handle);
    public void MakeCurrent() => Glfw.glfwMakeContextCurrent(window.Handle);
    public void Clear() => Glfw.glfwMakeContextCurrent(0);
    public nint GetProcAddress(string proc, int? slot = null) =>
        TryGetProcAddress(proc, out var p, slot) ? p : throw new EntryPointNotFoundException(proc);
    public bool TryGetProcAddress(string proc, out nint addr, int? slot = null) => (addr = Glfw.glfwGetProcAddress(proc)) != 0;
    public void Dispose() { }
}
