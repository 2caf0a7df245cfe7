using System;
using System.IO;
using SpongeExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sponge.Tests
{
    /// <summary>Each test plays in a fresh example world with its own config folder.</summary>
    public abstract class WorldTest : IDisposable
    {
        protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "sponge-tests", Guid.NewGuid().ToString("N"));
        private World _world;

        protected World World { get { return _world ?? (_world = new World(ConfigPath)); } }

        protected World Load(Action<World> beforePrefabsLoaded = null)
        {
            _world?.Dispose();
            return _world = new World(ConfigPath, beforePrefabsLoaded);
        }

        protected void Play(params string[] lines)
        {
            foreach (string line in lines) Assert.Equal("", World.Run(line));
        }

        public void Dispose() { _world?.Dispose(); }
    }
}
