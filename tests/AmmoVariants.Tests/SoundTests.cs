// Firing sounds: each kind's launch plays its own clip, and a Yondu launch only its whistle.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace AmmoVariants.Tests
{
    [Collection("host")]
    public class SoundTests
    {
        /// <summary>
        /// Clip names are recorded by a postfix on AmmoAssets.Sound, so the test sees each clip the
        /// plug-in asks to play.
        /// </summary>
        static readonly List<string> Played = new List<string>();

        static SoundTests()
        {
            new Harmony("tests.sounds").Patch(AccessTools.Method(typeof(AmmoAssets), "Sound"),
                postfix: new HarmonyMethod(typeof(SoundTests), nameof(RecordSound)));
        }

        /// <summary>
        /// Harmony fills the clip parameter by matching its name against the patched method's
        /// parameter.
        /// </summary>
        static void RecordSound(AudioClip clip) => Played.Add(clip.name);

        [Fact]
        public void Each_launch_plays_its_own_clip_and_a_Yondu_launch_only_its_whistle()
        {
            // The firings here run with the Vulkan device type. The finally block restores Null so
            // the other tests run with the usual setting.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            try
            {
                // The list is cleared before each launch and a copy is returned, so every result
                // holds that launch's clips alone.
                List<string> Launch(string ammo, bool crossbow)
                {
                    Played.Clear();
                    Host.Fire(Host.NewPlayer(), Host.Weapon(crossbow), Host.Ammo(ammo));
                    return new List<string>(Played);
                }
                Assert.Equal(new[] { "scatter_bow" }, Launch("ArrowFlintScatter", false));
                Assert.Equal(new[] { "energy_crossbow" }, Launch("BoltBloodGoldEnergy", true));
                // Explosive bow launches pick one of the numbered clips explosive_bow_0 to
                // explosive_bow_9, so only the pattern is checked.
                Assert.Matches("^explosive_bow_[0-9]$", Assert.Single(Launch("ArrowCharredExplosive", false)));
                // A Yondu launch plays only the whistle, and no kind-specific firing clip.
                Assert.Equal(new[] { "yondu_whistle_0" }, Launch("ArrowBloodGoldYondu", false));
            }
            finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null; }
        }
    }
}
