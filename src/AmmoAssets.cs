/*
 * Loads the mod's embedded assets once and hands them to the rest of the mod: an asset bundle with
 * trail and shaft shaders, PNG icons decoded into sprites, and mono 16-bit WAV clips grouped under
 * numeric sound codes. Firing sounds play from a short-lived 3D AudioSource that borrows the
 * game's SFX mixer group from a stock release-sound prefab. RegisterReleaseSounds must run before
 * ReleaseEffects, because the quiet effect lists are built from the cloned prefabs it records.
 * AmmoFlight polls a projectile's replicated sound code to trigger Play. AmmoBallistaTrail follows
 * siege-bolt projectiles with a tinted TrailRenderer on a separate object, which lives on after
 * the flight so the trail can fade.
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
    /// <summary>Ammo icons, trail shaders and dedicated scatter, piercing, energy and explosive firing sounds.</summary>
    internal static class AmmoAssets
    {
        /// <summary>
        /// Sprites keyed by the resource name they were decoded from, such as a bolt base followed
        /// by "Scatter".
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Clip groups keyed by sound code: codes 2 to 7 hold one clip each and 8 to 13 hold the
        /// explosive sets. Even codes are bow sounds and odd codes are crossbow sounds, and Play
        /// relies on this to pick the mixer source prefab.
        /// </summary>
        private static readonly Dictionary<int, AudioClip[]> Sounds = new Dictionary<int, AudioClip[]>();
        /// <summary>
        /// Maps each stock release-sound prefab to its quieter clone; the keys are the game's
        /// prefab objects, so lookups go by reference.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> ReleaseSounds = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// One copy per source effect list, so each stock list is cloned only once; entries are
        /// never removed.
        /// </summary>
        private static readonly Dictionary<EffectList, EffectList> QuietEffects = new Dictionary<EffectList, EffectList>();
        /// <summary>
        /// Object.MemberwiseClone, fetched by reflection so an EffectData can be shallow-copied
        /// without touching the shared stock entry.
        /// </summary>
        private static readonly MethodInfo CloneEffect = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Number of numbered clips in each explosive set; Load reads files suffixed 1 through the
        /// count, so a count higher than the embedded files makes Bytes throw.
        /// </summary>
        internal const int ExplosiveBowSounds = 4;
        internal const int ExplosiveCrossbowSounds = 6;
        internal const int ExplosiveEarlySounds = 3;
        internal const int ExplosivePlainsSounds = 3;
        internal static AudioClip BlastArrow;
        internal static AudioClip BlastBolt;
        internal static AudioClip EarlyBlastArrow;
        internal static AudioClip EarlyBlastBolt;
        internal static AudioClip PlainsBlastArrow;
        internal static AudioClip PlainsBlastBolt;
        private static AudioClip fuse;
        private static readonly AudioClip[] YonduSounds = new AudioClip[6];
        internal static Texture2D YonduAlbedo;

        private static AssetBundle bundle;
        internal static Shader TrailShader;
        internal static Shader HeatShader;
        internal static Shader SootShader;

        /// <summary>
        /// Returns the bytes of the single embedded resource whose name ends with suffix. Single
        /// throws if no name matches or several do, so every suffix passed in must be unique among
        /// the resource names.
        /// </summary>
        internal static byte[] Bytes(string suffix)
        {
            Assembly assembly = typeof(Plugin).Assembly;
            string name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(suffix, StringComparison.Ordinal));
            using (Stream input = assembly.GetManifestResourceStream(name))
            using (MemoryStream output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }

        internal static void Load()
        {
            // TrailShader doubles as the loaded flag, so a second call returns before Icons.Add
            // and Sounds.Add can meet duplicate keys.
            if (TrailShader != null) return;
            bundle = AssetBundle.LoadFromMemory(Bytes("ammo_visuals"));
            TrailShader = bundle.LoadAsset<Shader>("Assets/AmmoTrail.shader");
            // The trail shader is required and aborts loading; the two shaft shaders are optional
            // and only produce a warning.
            if (TrailShader == null) throw new InvalidOperationException("ammo trail shader unavailable");
            HeatShader = bundle.LoadAsset<Shader>("Assets/AmmoShaftHeat.shader");
            SootShader = bundle.LoadAsset<Shader>("Assets/AmmoShaftSoot.shader");
            if (HeatShader == null || SootShader == null || !HeatShader.isSupported || !SootShader.isSupported)
                Plugin.Log.LogWarning("shaft heat shaders unavailable, explosive ammo keeps the plain shaft");

            // Every bolt and arrow base gets both a Scatter and a Piercing icon, while energy and
            // explosive icons come from their own base lists; each resulting name must exist as an
            // embedded PNG.
            foreach (string b in Items.BoltBases.Concat(Items.ArrowBases))
                foreach (string style in new[] { "Scatter", "Piercing" }) LoadIcon(b + style);
            foreach (string b in Items.EnergyBases) LoadIcon(b + "Energy");
            foreach (string b in Items.ExplosiveBases) LoadIcon(b + "Explosive");
            string[] clips =
            {
                "scatter_bow", "scatter_crossbow", "piercing_bow", "piercing_crossbow",
                "energy_bow", "energy_crossbow"
            };
            // Codes start at 2, so index 0 gives scatter_bow code 2 and index 1 gives
            // scatter_crossbow code 3, which keeps bows even and crossbows odd. AmmoFlight treats
            // 0 as no code yet and 1 as a code that plays nothing.
            for (int i = 0; i < clips.Length; i++) Sounds.Add(i + 2, new[] { LoadWave(clips[i]) });
            // Play picks one clip at random from each explosive group; for example, code 9 holds
            // explosive_crossbow_1 through explosive_crossbow_6.
            Sounds.Add(8, Enumerable.Range(1, ExplosiveBowSounds).Select(i => LoadWave("explosive_bow_" + i)).ToArray());
            Sounds.Add(9, Enumerable.Range(1, ExplosiveCrossbowSounds).Select(i => LoadWave("explosive_crossbow_" + i)).ToArray());
            Sounds.Add(10, Enumerable.Range(1, ExplosiveEarlySounds).Select(i => LoadWave("explosive_early_bow_" + i)).ToArray());
            Sounds.Add(11, Enumerable.Range(1, ExplosiveEarlySounds).Select(i => LoadWave("explosive_early_crossbow_" + i)).ToArray());
            Sounds.Add(12, Enumerable.Range(1, ExplosivePlainsSounds).Select(i => LoadWave("explosive_plains_bow_" + i)).ToArray());
            Sounds.Add(13, Enumerable.Range(1, ExplosivePlainsSounds).Select(i => LoadWave("explosive_plains_crossbow_" + i)).ToArray());
            BlastArrow = LoadWave("explosive_blast_arrow");
            BlastBolt = LoadWave("explosive_blast_bolt");
            EarlyBlastArrow = LoadWave("explosive_early_blast_arrow");
            EarlyBlastBolt = LoadWave("explosive_early_blast_bolt");
            PlainsBlastArrow = LoadWave("explosive_plains_blast_arrow");
            PlainsBlastBolt = LoadWave("explosive_plains_blast_bolt");
            fuse = LoadWave("explosive_fuse");
            // Yondu cues: 0 launch, 1 to 3 hunt, 4 return, 5 catch.
            for (int i = 0; i < YonduSounds.Length; i++) YonduSounds[i] = LoadWave("yondu_whistle_" + i);
            LoadIcon(YonduFlight.ItemName);
            YonduAlbedo = Texture("yondu_albedo");
            // The clip count covers all groups: six single clips plus 4+6+3+3+3+3 explosive clips
            // makes 28.
            Plugin.Log.LogInfo("loaded " + Icons.Count + " ammo icons, " +
                Sounds.Values.Sum(s => s.Length) + " firing sounds, explosive blast and fuse sounds and transparent trail shader");
        }

        /// <summary>
        /// Decodes an embedded PNG into a sprite pivoted at its centre; the 2x2 texture is only a
        /// starting size, which LoadImage replaces with the image's own dimensions.
        /// </summary>
        private static void LoadIcon(string name)
        {
            Texture2D texture = Texture(name);
            Sprite icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            icon.name = name;
            // Add throws on a repeated name, so each icon may be loaded only once.
            Icons.Add(name, icon);
        }

        private static Texture2D Texture(string name)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Mono cannot bind the wrapper's extern ref-pointer ImageConversion.LoadImage; load by its plain signature
            MethodInfo decode = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true).GetMethods()
                .First(m => { try { var ps = m.GetParameters(); return m.Name == "LoadImage" && ps.Length == 3 && ps[1].ParameterType == typeof(byte[]); } catch (TypeLoadException) { return false; } });
            // The false argument leaves the pixel data readable after upload; a failed decode
            // throws instead of leaving a blank icon.
            if (!(bool)decode.Invoke(null, new object[] { texture, Bytes(name + ".png"), false })) throw new InvalidOperationException("invalid icon " + name);
            texture.name = name;
            return texture;
        }

        /// <summary>
        /// Throws KeyNotFoundException if Load has not run or the name was never loaded.
        /// </summary>
        internal static Sprite Icon(string name) { return Icons[name]; }

        // Quieter copies of the game's release sounds. The original prefabs stay untouched for vanilla launchers.
        internal static void RegisterReleaseSounds()
        {
            string[] originals = { "sfx_bow_fire", "sfx_arbalest_fire" };
            foreach (string name in originals)
            {
                GameObject original = PrefabManager.Instance.GetPrefab(name);
                // A missing stock sound is skipped, so ReleaseEffects later leaves that sound at
                // full volume.
                if (original == null) { Plugin.Log.LogWarning("missing native release sound " + name); continue; }
                // Makes repeated calls harmless, because a prefab that already has a clone is not
                // cloned again.
                if (ReleaseSounds.ContainsKey(original)) continue;
                GameObject quiet = PrefabManager.Instance.CreateClonedPrefab("AmmoVariants_" + name, original);
                // Both the ZSFX volume range and every AudioSource volume are scaled. With a
                // setting of 0.5, a 0.8 to 1.0 range becomes 0.4 to 0.5. The factor is applied
                // once here, so later setting changes do not reach copies already made.
                foreach (ZSFX sound in quiet.GetComponentsInChildren<ZSFX>(true))
                {
                    sound.m_minVol *= Plugin.NativeReleaseVolume.Value;
                    sound.m_maxVol *= Plugin.NativeReleaseVolume.Value;
                }
                foreach (AudioSource source in quiet.GetComponentsInChildren<AudioSource>(true))
                    source.volume *= Plugin.NativeReleaseVolume.Value;
                PrefabManager.Instance.AddPrefab(quiet);
                ReleaseSounds.Add(original, quiet);
            }
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("registered " + ReleaseSounds.Count + " native release sound copies at volume " +
                    Plugin.NativeReleaseVolume.Value.ToString("F2") + ", ammo accents " + Plugin.FiringSoundVolume.Value.ToString("F2"));
        }

        // Caches one copy of each effect list for variant attacks, with the release sounds swapped for their quieter copies.
        internal static EffectList ReleaseEffects(EffectList effects, bool variant)
        {
            // Non-variant shots keep the stock list, so vanilla ammo sounds as before.
            if (!variant || effects == null) return effects;
            EffectList cached;
            if (QuietEffects.TryGetValue(effects, out cached)) return cached;
            int replaced = 0;
            EffectList quiet = new EffectList { m_effectPrefabs = effects.m_effectPrefabs.Select(effect =>
            {
                GameObject replacement;
                // Entries with no quiet prefab are shared unchanged with the stock list; only
                // matched entries are cloned.
                if (effect == null || effect.m_prefab == null || !ReleaseSounds.TryGetValue(effect.m_prefab, out replacement)) return effect;
                // Shallow copy, so assigning m_prefab below does not alter the stock EffectData
                // that vanilla shots still use.
                EffectList.EffectData copy = (EffectList.EffectData)CloneEffect.Invoke(effect, null);
                copy.m_prefab = replacement;
                replaced++;
                return copy;
            }).ToArray() };
            // The list is cached even when replaced is 0; a list with no release sounds then
            // becomes a plain copy that later calls reuse.
            QuietEffects.Add(effects, quiet);
            if (Plugin.LogCounters.Value && replaced > 0)
                Plugin.Log.LogInfo("variant native release effects replaced " + replaced);
            return quiet;
        }

        /// <summary>
        /// Takes the same parameters as EffectList.Create with the attack appended;
        /// Shots.IsVariantAttack on that attack decides whether the quiet copy is created instead
        /// of the stock list.
        /// </summary>
        internal static GameObject[] CreateRelease(EffectList effects, Vector3 basePos, Quaternion baseRot,
            Transform baseParent, float scale, int variant, ZDOID gamepadEffectsExclusiveToPlayer, Attack attack)
        { return ReleaseEffects(effects, Shots.IsVariantAttack(attack)).Create(basePos, baseRot, baseParent, scale, variant, gamepadEffectsExclusiveToPlayer); }

        // RIFF/PCM16 wav to AudioClip; Mono's binder cannot bind SetData's ref-pointer extern by name
        private static AudioClip LoadWave(string name)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(Bytes(name + ".wav"))))
            {
                // Only the RIFF tag is checked; the size and form type that follow are read past
                // unchecked.
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException(name);
                reader.ReadInt32(); reader.ReadChars(4);
                int channels = 0, rate = 0, bits = 0; byte[] data = null;
                // walk the chunks instead of assuming the canonical 44-byte header: encoders may insert LIST/JUNK
                // or write 18-byte fmt chunks, which a fixed offset reads as noise
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = new string(reader.ReadChars(4));
                    int length = reader.ReadInt32();
                    // Chunk bodies are padded to an even size, so an odd length such as 17 places
                    // next 18 bytes after the chunk header.
                    long next = reader.BaseStream.Position + length + (length & 1);
                    if (id == "fmt ")
                    {
                        // Format tag 1 is uncompressed PCM; any other tag is rejected.
                        if (reader.ReadInt16() != 1) throw new InvalidDataException(name);
                        channels = reader.ReadInt16(); rate = reader.ReadInt32();
                        // Skips the byte rate and block align, then reads bits per sample.
                        reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16();
                    }
                    else if (id == "data") data = reader.ReadBytes(length);
                    // Seeking to next also skips fmt extension bytes and every chunk that is not
                    // recognised.
                    reader.BaseStream.Position = next;
                }
                // Only mono 16-bit data is accepted; a missing fmt chunk leaves bits at 0, so it
                // fails here as well.
                if (data == null || bits != 16 || channels != 1) throw new InvalidDataException(name);
                float[] samples = new float[data.Length / 2];
                // Each byte pair is one signed sample divided by 32768, so 16384 becomes 0.5 and
                // -32768 becomes -1.
                for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                // The sample count is per channel, which equals samples.Length because only mono
                // gets past the check above; the clip is not streamed.
                AudioClip clip = AudioClip.Create(name, samples.Length, channels, rate, false);
                if (!(bool)typeof(AudioClip).GetMethods().First(m => { try { var ps = m.GetParameters(); return m.Name == "SetData" && ps.Length == 2 && ps[0].ParameterType == typeof(float[]); } catch (TypeLoadException) { return false; } })
                    .Invoke(clip, new object[] { samples, 0 })) throw new InvalidDataException(name);
                return clip;
            }
        }

        /// <summary>
        /// Plays one random clip from the code's group at position. It is silent on hosts without a
        /// graphics device, for codes not in Sounds, and when the volume setting is 0 or less.
        /// </summary>
        internal static void Play(int code, Vector3 position)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            AudioClip[] group;
            if (!Sounds.TryGetValue(code, out group) || Plugin.FiringSoundVolume.Value <= 0f) return;
            AudioClip clip = group[UnityEngine.Random.Range(0, group.Length)];
            // Odd codes borrow the arbalest prefab's mixer group and even codes the bow's.
            GameObject gameObject = Sound("AmmoFiringSound", clip, (code & 1) == 0 ? "sfx_bow_fire" : "sfx_arbalest_fire");
            if (gameObject == null) return;
            gameObject.transform.position = position;
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("ammo firing sound " + clip.name);
        }

        internal static void PlayYondu(int cue, Vector3 position)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || Plugin.FiringSoundVolume.Value <= 0f) return;
            GameObject gameObject = Sound("AmmoYonduSound", YonduSounds[cue], "sfx_bow_fire");
            if (gameObject != null) gameObject.transform.position = position;
        }

        internal static void PlayFuse(Transform shot)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || fuse == null) return;
            GameObject gameObject = Sound("AmmoFuseSound", fuse, "sfx_bow_fire");
            if (gameObject == null) return;
            // The new object sits at the world origin, so parenting with worldPositionStays false
            // puts it at the shot's pivot, where it travels with the shot.
            gameObject.transform.SetParent(shot, false);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("explosive fuse sound on " + shot.name);
        }

        /// <summary>
        /// Builds a one-shot 3D sound that takes its mixer group from a stock prefab's AudioSource,
        /// falling back to the bow sound, and destroys itself 0.1 seconds after the clip ends. It
        /// returns null when no mixer group is found, and callers then do nothing further.
        /// </summary>
        private static GameObject Sound(string name, AudioClip clip, string prefabName)
        {
            GameObject original = PrefabManager.Instance.GetPrefab(prefabName) ?? PrefabManager.Instance.GetPrefab("sfx_bow_fire");
            AudioSource source = original != null ? original.GetComponentInChildren<AudioSource>(true) : null;
            // Without the game's mixer group the sound would not pass through the game's SFX
            // mixer, so it is skipped instead.
            if (source == null || source.outputAudioMixerGroup == null)
            {
                Plugin.Log.LogWarning("ammo sound skipped because the game SFX mixer was unavailable");
                return null;
            }
            GameObject gameObject = new GameObject(name);
            AudioSource audio = gameObject.AddComponent<AudioSource>();
            audio.clip = clip;
            audio.outputAudioMixerGroup = source.outputAudioMixerGroup;
            audio.spatialBlend = 1f;
            // Linear rolloff runs from full volume within 2 units down to silence at 40.
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 2f;
            audio.maxDistance = 40f;
            audio.volume = Plugin.FiringSoundVolume.Value;
            audio.Play();
            UnityEngine.Object.Destroy(gameObject, clip.length + 0.1f);
            return gameObject;
        }
    }

    /// <summary>Plays the dedicated firing sound once the shot's replicated sound code has arrived.</summary>
    public sealed class AmmoFlight : MonoBehaviour
    {
        private ZNetView view;
        private float waited;

        /// <summary>
        /// Stops the poll, so this component plays nothing afterwards.
        /// </summary>
        internal void Played() { enabled = false; }

        private void Awake() { view = GetComponent<ZNetView>(); }

        /// <summary>
        /// Polls the replicated sound code each frame for at most 2 seconds. A code that arrives
        /// after 0.5 seconds, or a code of 1, ends the poll without playing anything.
        /// </summary>
        private void Update()
        {
            waited += Time.deltaTime;
            if (waited > 2f) { enabled = false; return; }
            if (view == null || !view.IsValid()) return;
            int code = view.GetZDO().GetInt(Shots.SoundKey, 0);
            if (code == 0) return;
            // Falls back to the projectile's current position when no origin was replicated.
            if (code >= 2 && waited < 0.5f) AmmoAssets.Play(code, view.GetZDO().GetVec3(Shots.SoundKey + ".Origin", transform.position));
            enabled = false;
        }
    }

    /// <summary>Adds a tinted visual trail to ballista projectiles.</summary>
    public sealed class AmmoBallistaTrail : MonoBehaviour
    {
        /// <summary>
        /// Drop-prefab names of the siege bolts that get trails; both Attach and the ZDO tint
        /// accept only names in this list.
        /// </summary>
        internal static readonly string[] AmmoNames =
            { "TurretBoltWood", "TurretBoltBone", "TurretBolt", "TurretBoltFlametal", "TurretBoltBloodgold" };
        /// <summary>
        /// Maps an item's shared name token to its prefab name, for ammo whose drop prefab is
        /// missing or unknown.
        /// </summary>
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
        /// <summary>
        /// Ammo names already logged, so the start message appears once per type.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// ZDO key under which the owning client replicates the ammo prefab name.
        /// </summary>
        private static readonly int TintKey = "AmmoVariants_ballista_ammo".GetStableHashCode();
        /// <summary>
        /// Trail width is 7% of the largest bounds axis, clamped to 0.12 to 0.22; a bolt 2 units
        /// long gives 0.14, and one 4 units long gives 0.28, which is clamped to 0.22.
        /// </summary>
        private const float WidthShare = 0.07f;
        private const float MinimumWidth = 0.12f;
        private const float MaximumWidth = 0.22f;
        private const float Opacity = 0.6f;
        /// <summary>
        /// Extra seconds the trail object is kept beyond its fade.
        /// </summary>
        private const float CleanupMargin = 0.1f;

        private string ammoName;
        private bool started;
        private bool finished;
        /// <summary>
        /// Set once the ammo name is known, either by Attach on this client or from the ZDO.
        /// </summary>
        private bool receivedTint;
        private float elapsed;
        private TrailRenderer trail;
        private AmmoTrailDissolve path;
        private Projectile projectile;
        private ZNetView view;

        /// <summary>
        /// Adds this component to each siege bolt's projectile prefab when ballista trails are on,
        /// so every spawned copy on every client carries it. The name labels are recorded whatever
        /// that setting is.
        /// </summary>
        internal static void Register()
        {
            foreach (string name in AmmoNames)
            {
                ItemDrop.ItemData.SharedData data = PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                GameObject projectile = data?.m_attack?.m_attackProjectile;
                if (projectile == null) continue;
                Labels[data.m_name] = name;
                if (AmmoTrailSettings.Ballista && projectile.GetComponent<AmmoBallistaTrail>() == null)
                    projectile.AddComponent<AmmoBallistaTrail>();
            }
        }

        /// <summary>
        /// Called on the firing client. It resolves the ammo prefab name, writes it to the ZDO when
        /// this client owns the projectile, then starts the trail at once instead of waiting for
        /// replication.
        /// </summary>
        internal static void Attach(Projectile projectile, ItemDrop.ItemData ammo)
        {
            // Only turret-bolt ammo gets a trail.
            if (ammo?.m_shared?.m_ammoType != "$ammo_turretbolt") return;
            string name = ammo.m_dropPrefab != null ? ammo.m_dropPrefab.name : null;
            if (name == null || Array.IndexOf(AmmoNames, name) < 0)
            {
                if (!Labels.TryGetValue(ammo.m_shared.m_name, out name)) return;
            }
            // carry the ammo name through the replicated ZDO so other clients can tint the trail
            ZNetView view = projectile.GetComponent<ZNetView>();
            // The name is written even when trails are off here, so clients with trails on can
            // still tint.
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(TintKey, name);
            if (!AmmoTrailSettings.Ballista) return;
            AmmoBallistaTrail trail = projectile.GetComponent<AmmoBallistaTrail>();
            if (trail == null) trail = projectile.gameObject.AddComponent<AmmoBallistaTrail>();
            trail.ammoName = name;
            trail.receivedTint = true;
            trail.view = view;
            trail.Begin();
        }

        /// <summary>
        /// Flametal uses a fixed colour; the other names map to palette materials, and any unlisted
        /// name, including TurretBoltWood, falls back to Wood.
        /// </summary>
        private Color ColorOf()
        {
            if (ammoName == "TurretBoltFlametal") return new Color32(0xCF, 0x60, 0x41, 255);
            return AmmoPalette.MaterialColor(
                ammoName == "TurretBolt" ? "Blackmetal" :
                ammoName == "TurretBoltBloodgold" ? "BloodGold" :
                ammoName == "TurretBoltBone" ? "Bone" : "Wood");
        }

        /// <summary>
        /// Builds the trail once, on a new root object that is not a child of the projectile, so
        /// the trail can outlast it. Nothing is built if the flight has already ended.
        /// </summary>
        internal void Begin()
        {
            if (started || finished || !receivedTint || !AmmoTrailSettings.Ballista) return;
            projectile = GetComponent<Projectile>();
            if (projectile != null && Shots.FlightEnded(projectile)) return;
            started = true;
            GameObject pathObject = new GameObject("AmmoBallistaPath");
            pathObject.transform.position = transform.position;
            trail = pathObject.AddComponent<TrailRenderer>();
            Vector3 size = AmmoModels.BoundsOf(gameObject).size;
            Color core = ColorOf();
            core.a = Opacity;
            // The gradient runs from 0.6 opacity at the head, through 0.42 in the middle, to fully
            // transparent at the tail.
            Color tail = new Color(core.r, core.g, core.b, 0f);
            Color mid = core;
            mid.a *= 0.7f;
            trail.startWidth = Mathf.Clamp(Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * WidthShare, MinimumWidth, MaximumWidth);
            trail.endWidth = 0f;
            trail.startColor = core;
            trail.endColor = tail;
            trail.colorGradient = AmmoVisuals.Gradient(core, mid, tail);
            trail.sharedMaterial = AmmoVisuals.TrailMaterial();
            trail.minVertexDistance = AmmoVisuals.MinimumDistance;
            trail.alignment = LineAlignment.View;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            // With emitting off the renderer adds no points by itself; points come only from
            // AddPosition below and from path.RecordPoint.
            trail.emitting = false;
            trail.enabled = true;
            trail.Clear();
            trail.AddPosition(transform.position);
            path = pathObject.AddComponent<AmmoTrailDissolve>();
            path.Prepare(trail, null, false);
            if (Plugin.LogCounters.Value && Logged.Add(ammoName ?? name))
                Plugin.Log.LogInfo("ballista visual trail started " + (ammoName ?? name) + ", width " +
                    trail.startWidth.ToString("F3") + ", opacity " + Opacity.ToString("F2") +
                    ", hold " + AmmoVisuals.TrailHoldSeconds.ToString("F2") + ", impact fade " +
                    AmmoVisuals.TrailHoldSeconds.ToString("F2") +
                    ", mechanics unchanged");
        }

        /// <summary>
        /// Non-owning clients read the ammo name from the ZDO here and start the trail once it
        /// arrives. After that the trail object follows the projectile, and a point is recorded
        /// whenever it has moved at least 0.02 units.
        /// </summary>
        private void LateUpdate()
        {
            if (finished) return;
            if (view == null) view = GetComponent<ZNetView>();
            if (!receivedTint && view != null && view.IsValid())
            {
                string received = view.GetZDO().GetString(TintKey, "");
                // Empty or unknown names are ignored, and the trail keeps waiting for a valid one.
                if (Array.IndexOf(AmmoNames, received) >= 0) { ammoName = received; receivedTint = true; }
            }
            if (!started)
            {
                if (receivedTint && view != null && view.IsValid()) Begin();
                return;
            }
            if (trail == null) return;
            // When the flight ends, Release records the final point and hands the trail over to
            // fade.
            if (projectile != null && Shots.FlightEnded(projectile)) { Release(); return; }
            trail.transform.position = transform.position;
            elapsed += Time.deltaTime;
            // keep the whole flight path alive until the dissolve has run
            trail.time = elapsed + AmmoVisuals.FadeSeconds + CleanupMargin;
            if (trail.positionCount == 0 || Vector3.Distance(trail.GetPosition(trail.positionCount - 1), transform.position) >= AmmoVisuals.MinimumDistance)
                path.RecordPoint(transform.position);
        }

        /// <summary>
        /// Ends the trail: it records the final position, passes the fade to path and destroys the
        /// trail object 1.1 seconds later. finished is set first, so repeated calls and LateUpdate
        /// stop.
        /// </summary>
        internal void Release()
        {
            if (finished) return;
            finished = true;
            if (trail == null || path == null) return;
            if (trail.positionCount == 0 || Vector3.Distance(trail.GetPosition(trail.positionCount - 1), transform.position) >= AmmoVisuals.MinimumDistance)
                path.RecordPoint(transform.position);
            trail.emitting = false;
            path.Release();
            Destroy(trail.gameObject, AmmoVisuals.TrailHoldSeconds + CleanupMargin);
            trail = null;
        }

        /// <summary>
        /// Runs only while the object's scene is loaded, so disabling or destroying a live
        /// projectile still lets its trail fade.
        /// </summary>
        private void OnDisable() { if (gameObject.scene.isLoaded) Release(); }
    }
}
