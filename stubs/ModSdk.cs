// Stand-in for the host game's mod SDK: the interface, context and attribute the game's mod loader uses.
using System;

namespace SiteDirector.ModSDK
{
    public interface IMod
    {
        string ModId { get; }
        void OnLoad(ModContext ctx);
        void OnUnload();
    }

    public sealed class ModContext
    {
        public string ModRootPath { get; set; }
        public string GameVersion { get; set; }
        public int ApiVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        public int ApiVersion { get; set; }
        public string GameVersionMin { get; set; }
        public int LoadPriority { get; set; }
        public string[] Tags { get; set; }
    }
}
