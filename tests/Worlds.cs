/*
 * Gives each test a lazily built example world rooted in its own temporary config folder. It runs
 * script lines against that world and reads private placement-controller state by field name. It
 * can capture console output, and it tears down the world and folder afterwards. Parallel runs are
 * disabled because the Zones list is static and console redirection is process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using SpongeExample;
using SpongeMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sponge.Tests
{
    /// <summary>Each test plays in a fresh example world with its own config folder.</summary>
    public abstract class WorldTest : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets a
        /// distinct folder name.
        /// </summary>
        protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "sponge-tests", Guid.NewGuid().ToString("N"));
        private World _world;

        /// <summary>
        /// Built on first access. Load replaces it when a test needs a hook before prefabs load.
        /// </summary>
        protected World World { get { return _world ?? (_world = new World(ConfigPath)); } }
        internal static List<SpongeDryZone> Zones { get { return SpongeDryZone.Instances; } }
        /// <summary>
        /// Traverse reads private fields by name, so renaming a controller field breaks these
        /// properties at runtime.
        /// </summary>
        private Traverse Controller { get { return Traverse.Create(World.Controller); } }
        protected bool Valid { get { return Controller.Field("_valid").GetValue<bool>(); } }
        protected string Mode { get { return Controller.Field("_mode").GetValue().ToString(); } }
        protected GameObject Preview { get { return Controller.Field("_preview").GetValue<GameObject>(); } }
        protected Color EdgeColor { get { return Controller.Field("_previewMaterial").GetValue<Material>().color; } }
        protected Color FillColor { get { return Controller.Field("_placementFillMaterial").GetValue<Material>().color; } }

        protected World Load(Action<World> beforePrefabsLoaded = null)
        {
            // The old world is disposed first so two worlds never exist together.
            _world?.Dispose();
            return _world = new World(ConfigPath, beforePrefabsLoaded);
        }

        protected void Play(params string[] lines)
        {
            // Any non-empty reply from Run fails the test and shows that reply.
            foreach (string line in lines) Assert.Equal("", World.Run(line));
        }

        protected static string Capture(Action action)
        {
            TextWriter original = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so a failing action cannot leave later tests writing into a
                // stale buffer.
                Console.SetOut(original);
            }
            return log.ToString();
        }

        protected static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
        {
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + ", got " + actual);
        }

        public void Dispose()
        {
            _world?.Dispose();
            // Deleted recursively, since the world may write files into the folder.
            if (Directory.Exists(ConfigPath)) Directory.Delete(ConfigPath, true);
        }
    }
}
