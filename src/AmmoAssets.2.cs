/*
 * Loads the plugin's embedded resources and manages firing sounds for variant ammo. It reads an
 * asset bundle for the trail shader, PNG icons that become sprites, and 16-bit mono WAV files that
 * become AudioClips stored under codes 2 to 7. It also clones the game's bow and arbalest release
 * sound prefabs at reduced volume, and substitutes those clones into release EffectLists for
 * variant attacks, caching each substituted list. Load must run before Icon or Play can find
 * anything, and RegisterReleaseSounds must run before ReleaseEffects has any prefabs to swap.
 * AmmoFlight polls a projectile's ZDO for a sound code and calls Play at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace AmmoVariants
{
    internal static class AmmoAssets
    {
        private static AssetBundle bundle;
        internal static Shader TrailShader;
        /// <summary>
        /// Keyed by base item name plus kind, for example a base name followed by "Scatter", which
        /// is the exact string Icon must be given.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Codes are index plus 2, so even codes are bow sounds and odd codes are crossbow sounds,
        /// which is the parity Play relies on to pick a mixer source.
        /// </summary>
        private static readonly Dictionary<int, AudioClip> Sounds = new Dictionary<int, AudioClip>();
        /// <summary>
        /// Maps each native release sound prefab to its volume-scaled clone.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> ReleaseSounds = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// One substituted list per source list, so later calls with the same list reuse the first
        /// result, even if that result was built before any clones were registered.
        /// </summary>
        private static readonly Dictionary<EffectList, EffectList> QuietEffects = new Dictionary<EffectList, EffectList>();
        /// <summary>
        /// object.MemberwiseClone is protected, so it is reached by reflection to shallow-copy
        /// EffectData entries without touching the game's shared instances.
        /// </summary>
        private static readonly MethodInfo CloneEffect = typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.Instance | BindingFlags.NonPublic);

        internal static byte[] Bytes(string suffix)
        {
            var assembly = typeof(Plugin).Assembly;
            // Single throws when no resource or more than one resource ends with the suffix, so
            // every suffix must be unique across the embedded resources.
            var resource = assembly.GetManifestResourceNames().Single(name => name.EndsWith(suffix, StringComparison.Ordinal));
            using (var stream = assembly.GetManifestResourceStream(resource))
            using (var output = new MemoryStream())
            {
                stream.CopyTo(output);
                return output.ToArray();
            }
        }

        internal static void Load()
        {
            // A loaded shader marks a completed load; without this return, a second call would hit
            // duplicate keys in Icons.Add and Sounds.Add and throw.
            if (TrailShader != null) return;
            bundle = AssetBundle.LoadFromMemory(Bytes("ammo_visuals"));
            TrailShader = bundle.LoadAsset<Shader>("Assets/AmmoTrail.shader");
            if (TrailShader == null) throw new InvalidOperationException("ammo trail shader unavailable");

            // Each bolt and arrow base gets a Scatter and a Piercing icon, and each energy base
            // gets an Energy icon.
            foreach (var name in Items.BoltBases.Concat(Items.ArrowBases))
                foreach (var kind in new[] { "Scatter", "Piercing" }) LoadIcon(name + kind);
            foreach (var name in Items.EnergyBases) LoadIcon(name + "Energy");
            var names = new[] { "scatter_bow", "scatter_crossbow", "piercing_bow", "piercing_crossbow",
                "energy_bow", "energy_crossbow" };
            // Numbering starts at 2, so code 0 can mean "no sound" in AmmoFlight.
            for (var i = 0; i < names.Length; i++) Sounds.Add(i + 2, LoadWave(names[i]));
            Plugin.Log.LogInfo("loaded 42 ammo icons, six firing sounds and transparent trail shader");
        }

        private static void LoadIcon(string name)
        {
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // PNG's dimensions.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // ImageConversion.LoadImage(Texture2D, byte[], bool) is found by reflection; overloads
            // whose parameter types fail to load are skipped, and a false return for undecodable
            // bytes becomes an exception.
            if (!(bool)Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true).GetMethods()
                 .First(m =>
                 {
                     try
                     {
                         var parameters = m.GetParameters();
                         return m.Name == "LoadImage" && parameters.Length == 3 &&
                                parameters[1].ParameterType == typeof(byte[]);
                     }
                     catch (TypeLoadException) { return false; }
                 }).Invoke(null, new object[] { texture, Bytes(name + ".png"), false }))
                throw new InvalidOperationException("invalid icon " + name);
            texture.name = name;
            // The sprite covers the whole decoded texture with a centred pivot.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f));
            sprite.name = name;
            Icons.Add(name, sprite);
        }

        internal static Sprite Icon(string name)
        {
            // Throws KeyNotFoundException for any name that Load did not add.
            return Icons[name];
        }

        internal static void RegisterReleaseSounds()
        {
            foreach (var sourceName in new[] { "sfx_bow_fire", "sfx_arbalest_fire" })
            {
                var source = PrefabManager.Instance.GetPrefab(sourceName);
                if (source == null) { Plugin.Log.LogWarning("missing native release sound " + sourceName); continue; }
                // Prevents a second clone with the same generated name when this method runs
                // again.
                if (ReleaseSounds.ContainsKey(source)) continue;
                var quiet = PrefabManager.Instance.CreateClonedPrefab("AmmoVariants_" + sourceName, source);
                foreach (var effect in quiet.GetComponentsInChildren<ZSFX>(true))
                {
                    // Scales both ends of the ZSFX volume range and every AudioSource on the clone
                    // only. For example, a factor of 0.5 turns a 0.8–1.0 range into 0.4–0.5, while
                    // the native prefab keeps its volume.
                    effect.m_minVol *= Plugin.NativeReleaseVolume.Value;
                    effect.m_maxVol *= Plugin.NativeReleaseVolume.Value;
                }
                foreach (var audio in quiet.GetComponentsInChildren<AudioSource>(true))
                    audio.volume *= Plugin.NativeReleaseVolume.Value;
                PrefabManager.Instance.AddPrefab(quiet);
                ReleaseSounds.Add(source, quiet);
            }
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo(
                $"registered {ReleaseSounds.Count} native release sound copies at volume " +
                $"{Plugin.NativeReleaseVolume.Value:F2}, ammo accents {Plugin.FiringSoundVolume.Value:F2}");
        }

        internal static EffectList ReleaseEffects(EffectList effects, bool variant)
        {
            // Non-variant attacks and null lists pass through unchanged.
            if (!variant || effects == null) return effects;
            EffectList quiet;
            if (QuietEffects.TryGetValue(effects, out quiet)) return quiet;
            var replaced = 0;
            quiet = new EffectList
            {
                m_effectPrefabs = effects.m_effectPrefabs.Select(effect =>
                {
                    GameObject quietPrefab;
                    // Entries with no prefab, or with a prefab that has no quiet clone, are reused
                    // as they are.
                    if (effect == null || effect.m_prefab == null || !ReleaseSounds.TryGetValue(effect.m_prefab, out quietPrefab))
                        return effect;
                    // The copy keeps every other setting of the entry, and only its prefab is
                    // repointed, so the game's original list stays intact.
                    var copy = (EffectList.EffectData)CloneEffect.Invoke(effect, null);
                    copy.m_prefab = quietPrefab;
                    replaced++;
                    return copy;
                }).ToArray()
            };
            QuietEffects.Add(effects, quiet);
            if (Plugin.LogCounters.Value && replaced > 0)
                Plugin.Log.LogInfo("variant native release effects replaced " + replaced);
            return quiet;
        }

        internal static GameObject[] CreateRelease(EffectList effects, Vector3 basePos, Quaternion baseRot,
            Transform baseParent, float scale, int variant, ZDOID gamepadEffectsExclusiveToPlayer, Attack attack)
        {
            // Takes the same arguments as EffectList.Create plus the attack, chooses the list
            // through ReleaseEffects, and forwards everything else.
            return ReleaseEffects(effects, Shots.IsVariantAttack(attack)).Create(basePos, baseRot, baseParent,
                scale, variant, gamepadEffectsExclusiveToPlayer);
        }

        private static AudioClip LoadWave(string name)
        {
            using (var reader = new BinaryReader(new MemoryStream(Bytes(name + ".wav"))))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException(name);
                // Skips the RIFF size field and the form type, then walks the chunks.
                reader.ReadInt32(); reader.ReadChars(4);
                var channels = 0; var rate = 0; var bits = 0; byte[] data = null;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    var id = new string(reader.ReadChars(4)); var size = reader.ReadInt32();
                    // RIFF chunks are padded to even length, so a chunk of size 7 ends 8 bytes
                    // after its header.
                    var next = reader.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        // Only PCM data (format code 1) is accepted; the byte rate and block align
                        // fields are read and discarded.
                        if (reader.ReadInt16() != 1) throw new InvalidDataException(name);
                        channels = reader.ReadInt16(); rate = reader.ReadInt32(); reader.ReadInt32();
                        reader.ReadInt16(); bits = reader.ReadInt16();
                    }
                    else if (id == "data") data = reader.ReadBytes(size);
                    reader.BaseStream.Position = next;
                }
                // Only 16-bit mono data is accepted.
                if (data == null || bits != 16 || channels != 1) throw new InvalidDataException(name);
                var samples = new float[data.Length / 2];
                // Scales each signed 16-bit sample into [-1, 1), so -32768 becomes -1 and 16384
                // becomes 0.5.
                for (var i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                var clip = AudioClip.Create(name, samples.Length, channels, rate, false);
                // AudioClip.SetData(float[], int) is located by reflection and called with offset
                // 0; a false return is treated as bad data.
                if (!(bool)typeof(AudioClip).GetMethods()
                     .First(m =>
                     {
                         try
                         {
                             var parameters = m.GetParameters();
                             return m.Name == "SetData" && parameters.Length == 2 &&
                                    parameters[0].ParameterType == typeof(float[]);
                         }
                         catch (TypeLoadException) { return false; }
                     }).Invoke(clip, new object[] { samples, 0 })) throw new InvalidDataException(name);
                return clip;
            }
        }

        internal static void Play(int code, Vector3 position)
        {
            // Does nothing when there is no graphics device, as in a headless process.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            AudioClip clip;
            // A code without a clip, such as 1, or a volume of zero or less, plays nothing.
            if (!Sounds.TryGetValue(code, out clip) || Plugin.FiringSoundVolume.Value <= 0f) return;
            // The game's own sound prefab supplies the mixer group, so the accent follows the
            // game's SFX volume. The arbalest prefab falls back to the bow prefab if it is
            // missing.
            var sourceName = (code & 1) == 0 ? "sfx_bow_fire" : "sfx_arbalest_fire";
            var source = PrefabManager.Instance.GetPrefab(sourceName) ?? PrefabManager.Instance.GetPrefab("sfx_bow_fire");
            var audioSource = source != null ? source.GetComponentInChildren<AudioSource>(true) : null;
            if (audioSource == null || audioSource.outputAudioMixerGroup == null)
            {
                Plugin.Log.LogWarning("ammo firing sound skipped because the game SFX mixer was unavailable");
                return;
            }
            var go = new GameObject("AmmoFiringSound") { transform = { position = position } };
            var audio = go.AddComponent<AudioSource>();
            audio.clip = clip;
            audio.outputAudioMixerGroup = audioSource.outputAudioMixerGroup;
            // With linear rolloff the sound is at full volume within 2 m and fades to silence at
            // 40 m.
            audio.spatialBlend = 1f; audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 2f; audio.maxDistance = 40f;
            audio.volume = Plugin.FiringSoundVolume.Value;
            // The temporary object is destroyed 0.1 s after the clip ends.
            audio.Play(); UnityEngine.Object.Destroy(go, clip.length + .1f);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("ammo firing sound " + clip.name);
        }
    }
    /// <summary>
    /// Reads the networked sound code once it appears, for up to 2 s. It plays only codes of 2 or
    /// more seen within the first 0.5 s, so a code that arrives late is consumed silently. Any
    /// nonzero reading disables the component, and Played disables it from outside so that nothing
    /// plays twice. The origin defaults to the projectile's current position.
    /// </summary>
    public sealed class AmmoFlight : MonoBehaviour
    {
        private ZNetView view;
        private float waited;
        internal void Played() { enabled = false; }
        private void Awake() { view = GetComponent<ZNetView>(); }
        private void Update()
        {
            waited += Time.deltaTime;
            if (waited > 2f) { enabled = false; return; }
            if (view == null || !view.IsValid()) return;
            var code = view.GetZDO().GetInt("AmmoVariants.Sound", 0);
            if (code == 0) return;
            if (code >= 2 && waited < .5f)
                AmmoAssets.Play(code, view.GetZDO().GetVec3("AmmoVariants.Sound.Origin", transform.position));
            enabled = false;
        }
    }
}
