/*
 * A mutable holder of settings fields; each field keeps the language default (false or null) until
 * assigned.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using StbImageSharp;

namespace TuffyLauncher {
    public sealed class Options {
        public bool Play;
        public bool Fullscreen;
        public bool Reimport;
        public string Screen;
        public string Shot;
        /// <summary>
        /// The only field with a non-default starting value, 45, until overwritten.
        /// </summary>
        public int ShotFrames = 45;

        public Options() {
        }
    }
}
