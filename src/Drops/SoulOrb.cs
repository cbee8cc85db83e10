/*
 * Shows soul orbs on the local client from ledger entries, animates them each frame and asks the
 * server to claim them. The static Show, Hide, Collect and ClearAll keep the ById map of live orbs
 * keyed by entry id; Show builds a GameObject, and Setup hangs a core sphere and a larger shell
 * sphere under it. Each Update an orb checks its owner and age and applies the fade. It then
 * either falls toward its home height through OrbFall.Step, or bobs, becomes magnetized inside the
 * magnet radius and flies to the player's body axis, where TryPickup sends
 * SoulOrbNet.RequestPickup. Collect plays a burst of short-lived sparks, and materials are cached
 * per packed RGB key and shared by orbs of one color.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using EquivalentExchange.Core;

namespace EquivalentExchange.Drops
{
    /// <summary>
    /// Душа павшего: подбираемый орб, который видит только локальный игрок.
    /// Орб падает на землю, покачивается, затухает к концу жизни и притягивается к игроку в радиусе магнита.
    /// Подбор шлёт серверу запрос SoulOrbNet.RequestPickup, сервер начисляет EMC.
    /// Внешний вид процедурный: непрозрачная сердцевина и полупрозрачная оболочка из примитивов-сфер.
    /// </summary>
    public sealed class SoulOrb : MonoBehaviour
    {
        /// <summary>
        /// Ledger entry id and the key of this orb in ById; it stays null until Setup runs.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// EMC value from the ledger entry; Show overwrites it when the same id is shown again.
        /// </summary>
        public long Value { get; private set; }
        /// <summary>
        /// Local player at Show time; Update destroys the orb as soon as the local player is no
        /// longer this object.
        /// </summary>
        private Player _owner;
        /// <summary>
        /// Ordinal-keyed map of shown orbs. An entry can point at a destroyed orb that compares
        /// equal to null, so lookups test for that before using it.
        /// </summary>
        private static readonly Dictionary<string, SoulOrb> ById = new Dictionary<string, SoulOrb>(System.StringComparer.Ordinal);
        /// <summary>
        /// Layers that FloorBelow's downward ray treats as solid floor.
        /// </summary>
        static readonly int FloorRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Layer searched by the fallback ray in WaterSurfaceBelow.
        /// </summary>
        static readonly int WaterRayMask = LayerMask.GetMask("WaterVolume");
        /// <summary>
        /// Time the orb appeared; Show resets it when an id is shown again, which restarts
        /// lifetime, fade-in and arm delay.
        /// </summary>
        private float _born;
        private float _lifetime;
        /// <summary>
        /// Set by the first TryPickup and never cleared here, so after the first request further
        /// requests go out at most once per 0.75 s until the orb is removed.
        /// </summary>
        private bool _claimPending;
        /// <summary>
        /// True while the orb flies toward the player; cleared by ReleaseMagnet.
        /// </summary>
        private bool _magnetized;
        /// <summary>
        /// True while the shell was last drawn below full alpha, so full alpha is written once when
        /// the fade ends and then skipped.
        /// </summary>
        private bool _faded;
        private float _nextClaimAttempt;
        private Transform _t, _core, _shell;
        private Renderer _shellRenderer;
        private Material _shellMaterial;
        private Color _color;
        private int _colorKey;
        private float _scale;
        /// <summary>
        /// Random bob offset in radians so nearby orbs do not bob in step.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Resting height the orb falls to and bobs around; taken from entry.Y and reset by
        /// ReleaseMagnet.
        /// </summary>
        private float _homeY;
        private bool _falling;
        private float _fallVelocity;
        /// <summary>
        /// Static caches keyed by ColorKey, shared by all orbs of one color and kept for the life
        /// of the process.
        /// </summary>
        private static readonly Dictionary<int, Material> _coreMaterials = new Dictionary<int, Material>();
        private static readonly Dictionary<int, Material> _shellMaterials = new Dictionary<int, Material>();
        private static readonly Dictionary<int, Material> _burstMaterials = new Dictionary<int, Material>();

        // ---------- client side ----------

        internal static void Show(OrbLedger.Entry entry)
        {
            // Without a local player nothing is shown.
            Player owner = Player.m_localPlayer;
            if (owner == null || entry == null) return;

            SoulOrb existing;
            // A listed orb that was already destroyed fails the null test and is replaced below.
            if (ById.TryGetValue(entry.Id, out existing) && existing != null)
            {
                // Already showing — just refresh the value.
                existing.Value = entry.Value;
                existing._born = Time.time;
                return;
            }

            GameObject go = new GameObject("EEV_SoulOrb");
            // Spawn height can differ from the resting height entry.Y; Setup uses the gap to
            // decide whether the orb starts falling.
            go.transform.position = new Vector3((float)entry.X, (float)entry.SpawnY, (float)entry.Z);
            SoulOrb orb = go.AddComponent<SoulOrb>();
            orb.Setup(owner, entry);
            // Overwrites any stale entry for this id.
            ById[entry.Id] = orb;
        }

        internal static void Hide(string id)
        {
            SoulOrb orb;
            if (!ById.TryGetValue(id, out orb)) return;
            // Removed before Destroy because Destroy is deferred; OnDestroy then finds no entry of
            // its own.
            ById.Remove(id);
            if (orb != null) GameObject.Destroy(orb.gameObject);
        }

        internal static void Collect(string id)
        {
            SoulOrb orb;
            if (!ById.TryGetValue(id, out orb)) return;
            ById.Remove(id);
            if (orb == null) return;
            // The burst plays at the player's position when the owner is known, otherwise where
            // the orb is, and must read the orb's fields before it is destroyed.
            SpawnPickupBurst(orb._owner != null ? orb._owner.transform.position : orb._t.position, orb._color, orb._scale);
            GameObject.Destroy(orb.gameObject);
        }

        internal static void ClearAll()
        {
            foreach (SoulOrb orb in ById.Values)
            {
                if (orb != null) GameObject.Destroy(orb.gameObject);
            }
            // Clears after the loop since the map cannot change while it is being enumerated.
            ById.Clear();
        }

        // ---------- setup ----------

        private void Setup(Player owner, OrbLedger.Entry entry)
        {
            _owner = owner;
            Id = entry.Id;
            Value = entry.Value;
            _colorKey = entry.ColorKey;
            _color = ColorOf(entry.ColorKey);
            _lifetime = SoulOrbConfig.LifetimeSeconds;
            // Boss orbs are 0.2 in diameter, others 0.0875.
            _scale = entry.Boss ? BossScale : NormalScale;
            _t = transform;
            _homeY = (float)entry.Y;
            // Example: SpawnY 10 and Y 8.5 differ by 1.5, more than 0.05, so the orb falls; a gap
            // of 0.05 or less snaps it straight to the resting height.
            _falling = Mathf.Abs(_t.position.y - _homeY) > 0.05f;
            if (!_falling) _t.position = new Vector3(_t.position.x, _homeY, _t.position.z);
            _born = Time.time;
            _phase = Random.Range(0f, Mathf.PI * 2f);

            // Core diameter is the scale and the shell is 1.7 times it, e.g. 0.0875 gives a
            // 0.14875 shell and a boss 0.2 gives 0.34.
            _core = CreateSphereChild("EEV_SoulOrb_Core", _scale, GetCoreMaterial(_color));
            _shell = CreateSphereChild("EEV_SoulOrb_Shell", _scale * ShellFactor, GetShellMaterial(_color));
            _shellRenderer = _shell.GetComponent<MeshRenderer>();
        }

        /// <summary>
        /// Timing, motion and look tuning in seconds, metres and metres per second; ArmDelaySeconds
        /// is the fade-in time during which magnet and pickup stay off.
        /// </summary>
        const float ArmDelaySeconds = 1.2f;
        const float MagnetSpeedFactor = 1.2f;
        const float FadeSeconds = 10f;
        const float BobAmplitude = 0.12f;
        const float BobSpeed = 2.2f;
        const float NormalScale = 0.0875f;
        const float BossScale = 0.2f;
        const float GroundOffset = 0.45f;
        const float SnapMargin = 2f;
        const float FallGravity = 9.8f;
        const float MaxFallSpeed = 12f;
        const float RiseSpeed = 2f;
        const float ArriveRadius = 0.35f;
        const float FloorRayUpOffset = 0.5f;
        const float FloorRayMaxDown = 100f;
        const float ShellFactor = 1.7f;
        const float ShellAlpha = 0.0875f;
        const float CoreEmission = 0.5f;
        const float FadeCoreScale = 0.25f;
        const int BurstParticleCount = 24;
        const float BurstLifetime = 0.7f;
        const float BurstSpeed = 2.5f;
        const float BurstParticleSize = 0.04f;
        const float BurstGroundOffset = 0.15f;

        /// <summary>
        /// Shaders are looked up once and reused; a single flag limits both missing-shader warnings
        /// to one log line in total.
        /// </summary>
        static Shader _coreShader;
        static Shader _shellShader;
        static bool _shaderMissingLogged;

        private Transform CreateSphereChild(string name, float diameter, Material material)
        {
            // CreatePrimitive gives a unit-diameter sphere mesh; its collider is not needed.
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(sphere.GetComponent<Collider>());
            sphere.name = name;
            // worldPositionStays false keeps the local position and scale set below relative to
            // the orb.
            sphere.transform.SetParent(_t, false);
            sphere.transform.localPosition = Vector3.zero;
            sphere.transform.localScale = Vector3.one * diameter;
            MeshRenderer r = sphere.GetComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // With no material the primitive keeps its default material.
            if (material != null)
            {
                // sharedMaterial, not .material — otherwise each orb would create
                // its own copy of the material.
                r.sharedMaterial = material;
            }
            return sphere.transform;
        }

        private void Update()
        {
            // Covers the owner being destroyed and the local player being replaced; the orb then
            // removes itself and OnDestroy drops its map entry.
            if (_owner == null || Player.m_localPlayer != _owner)
            {
                Destroy(gameObject);
                return;
            }

            float age = Time.time - _born;
            // Expiry is local only; nothing is sent to the server here.
            if (age >= _lifetime)
            {
                Destroy(gameObject);
                return;
            }

            // Fade in while arming, fade out during the last seconds of life.
            float remaining = _lifetime - age;
            // Example: lifetime 120 s at age 115 gives remaining 5 and a fade of 0.5; age 0.6 gives a
            // spawn fraction of 0.5. The smaller value wins. Lifetime can be as low as 5 s, under
            // FadeSeconds, so such orbs are partly faded from the start.
            float fadeFraction = remaining < FadeSeconds ? remaining / FadeSeconds : 1f;
            float spawnFraction = age < ArmDelaySeconds ? age / ArmDelaySeconds : 1f;
            ApplyLook(Mathf.Min(fadeFraction, spawnFraction));

            // A dead owner's orb still ages and fades but neither moves nor can be picked up.
            if (_owner.IsDead()) return;

            if (_falling)
            {
                Vector3 current = _t.position;
                // While falling there is no bobbing, magnet or pickup until Step reports arrival
                // in landed.
                var step = OrbFall.Step(current.y, _fallVelocity, _homeY, Time.deltaTime, FallGravity, MaxFallSpeed, RiseSpeed);
                _fallVelocity = (float)step.velocity;
                _t.position = new Vector3(current.x, (float)step.y, current.z);
                if (step.landed) _falling = false;
                return;
            }
            // Distance is a full 3D distance to the player's feet.
            Vector3 feet = _owner.transform.position;
            Vector3 pos = _t.position;
            float dist = Vector3.Distance(pos, feet);

            if (!_magnetized)
            {
                // Hover at the landing place.
                float bob = Mathf.Sin(Time.time * BobSpeed + _phase) * BobAmplitude;
                // Only the height changes; X and Z stay at the landing spot.
                _t.position = new Vector3(pos.x, _homeY + bob, pos.z);
            }

            // During the arm delay the orb can bob but not be attracted or collected.
            if (age < ArmDelaySeconds) return;

            if (!_magnetized && dist <= SoulOrbConfig.MagnetRadius)
                _magnetized = true;

            if (_magnetized)
            {
                // Leaving the radius drops the orb back to resting behaviour through
                // ReleaseMagnet.
                if (dist > SoulOrbConfig.MagnetRadius)
                {
                    ReleaseMagnet();
                    return;
                }
                // Example: a player speed of 5 gives 6 m/s, so the orb outpaces a player at that
                // speed.
                float speed = _owner.m_speed * MagnetSpeedFactor;
                // The target is the nearest point on the feet-to-head line, so an orb beside the
                // player moves sideways rather than down to the feet.
                _t.position = Vector3.MoveTowards(_t.position, ClosestOnBodyAxis(_t.position), speed * Time.deltaTime);
                Vector3 moved = _t.position;
                // Keeps a flying orb at least GroundOffset above the floor or water below it.
                double? floor = FlightFloor(moved);
                if (floor.HasValue && moved.y < (float)floor.Value + GroundOffset)
                    _t.position = new Vector3(moved.x, (float)floor.Value + GroundOffset, moved.z);
                // The arrival test uses the position before the floor lift.
                if (OnBodyAxis(moved, ArriveRadius)) TryPickup();
                return;
            }

            // The body-axis test ignores height along the axis, so it can fire while the 3D
            // distance to the feet exceeds the magnet radius, e.g. when the orb hangs high over
            // the player's head.
            if (OnBodyAxis(pos, SoulOrbConfig.PickupRadius)) TryPickup();
        }

        // ---------- body axis (feet to head) ----------
        void BodyAxis(out Vector3 feet, out Vector3 head)
        {
            feet = _owner.transform.position;
            head = _owner.GetHeadPoint();
        }
        Vector3 ClosestOnBodyAxis(Vector3 position)
        {
            Vector3 feet, head; BodyAxis(out feet, out head);
            Vector3 axis = head - feet;
            float lenSq = axis.sqrMagnitude;
            // Feet and head at one point leave no direction, so the feet are the answer.
            if (lenSq < 0.000001f) return feet;
            // Projection parameter: feet (0,0,0), head (0,1.8,0) and orb (1,3,0) give t = 3/1.8
            // and the point (0,3,0), above the head.
            float t = Vector3.Dot(position - feet, axis) / lenSq;
            return feet + axis * t; // not clamped: closest point on the whole line through feet and head
        }
        // distance from the line through feet and head
        bool OnBodyAxis(Vector3 position, float radius)
        {
            Vector3 feet, head; BodyAxis(out feet, out head);
            Vector3 axis = head - feet;
            float len = axis.magnitude;
            // With a degenerate axis it falls back to plain distance from the feet.
            if (len < 0.0001f) return (position - feet).magnitude <= radius;
            // Cross product length over axis length is the perpendicular distance; for the
            // vertical axis above and an orb at (1,3,0) that is 1.
            return Vector3.Cross(position - feet, axis).magnitude / len <= radius;
        }

        private void ReleaseMagnet()
        {
            // A released orb settles onto the floor below it, or stays where it is if none is found.
            _magnetized = false;
            double? floor = FlightFloor(_t.position);
            if (!floor.HasValue)
            {
                // With no floor or water found the orb stays at its current height and bobs there.
                _homeY = _t.position.y;
                return;
            }
            _homeY = (float)floor.Value + GroundOffset;
            _fallVelocity = 0f;
            // Same 0.05 threshold as Setup decides whether it falls or snaps.
            _falling = Mathf.Abs(_t.position.y - _homeY) > 0.05f;
            if (!_falling) _t.position = new Vector3(_t.position.x, _homeY, _t.position.z);
        }

        private static bool FloorBelow(Vector3 position, out float floorY)
        {
            // Solid geometry below first; outside interiors fall back to the terrain height.
            RaycastHit ray;
            // The ray starts 0.5 above the position so a point just under a surface still hits it,
            // and reaches 100 down.
            if (Physics.Raycast(position + Vector3.up * FloorRayUpOffset, Vector3.down,
                                out ray, FloorRayMaxDown, FloorRayMask))
            {
                floorY = ray.point.y;
                return true;
            }
            if (!Character.InInterior(position))
            {
                ZoneSystem zone = ZoneSystem.instance;
                // Terrain height is used only outside interiors and only if the zone system
                // exists.
                if (zone != null) return zone.GetGroundHeight(position, out floorY);
            }
            floorY = 0f;
            return false;
        }

        private static bool WaterSurfaceBelow(Vector3 position, out float waterY)
        {
            // Any level above -9000 is treated as a found water surface.
            waterY = Floating.GetLiquidLevel(position, 1f, LiquidType.Water);
            if (waterY > -9000f) return true;
            RaycastHit ray;
            if (Physics.Raycast(position + Vector3.up * FloorRayUpOffset, Vector3.down,
                                out ray, FloorRayMaxDown, WaterRayMask))
            {
                // A WaterVolume on the hit collider is checked first, then a LiquidSurface whose
                // liquid is water.
                WaterVolume volume = ray.collider.GetComponent<WaterVolume>();
                if (volume != null)
                {
                    waterY = volume.GetWaterSurface(ray.point, 1f);
                    return true;
                }
                LiquidSurface surface = ray.collider.GetComponent<LiquidSurface>();
                if (surface != null && surface.GetLiquidType() == LiquidType.Water)
                {
                    waterY = surface.GetSurface(ray.point);
                    return true;
                }
            }
            return false;
        }

        private static double? FlightFloor(Vector3 position)
        {
            // Any exception from the physics or game queries is swallowed and reported as no
            // floor.
            try
            {
                bool hasFloor = FloorBelow(position, out float floorY);
                bool hasWater = WaterSurfaceBelow(position, out float waterY);
                // OrbHover.FlightFloorY combines the floor and water results into one height or
                // null.
                return OrbHover.FlightFloorY(hasFloor, floorY, hasWater, waterY);
            }
            catch { }
            return null;
        }

        private void ApplyLook(float fraction)
        {
            // Core scale runs from 0.25 of full at fraction 0 to full at 1; fraction 0.5 gives
            // 0.625.
            if (_core != null)
                _core.localScale = Vector3.one * (_scale * (FadeCoreScale + 0.75f * fraction)); // core shrinks as the orb fades

            if (fraction >= 1f)
            {
                if (!_faded) return;
                _faded = false;
            }
            else _faded = true;

            if (_shellRenderer == null) return;
            // The first faded frame switches this orb to its own material copy, so other orbs
            // sharing the cached shell material keep full alpha.
            if (_shellMaterial == null) _shellMaterial = _shellRenderer.material; // per-orb copy, destroyed in OnDestroy

            Color c = Neon(_color);
            // Alpha is 0.0875 times the fraction, e.g. 0.04375 at half fade.
            c.a = ShellAlpha * fraction;
            if (_shellMaterial.HasProperty("_Color")) _shellMaterial.SetColor("_Color", c);
            if (_shellMaterial.HasProperty("_TintColor")) _shellMaterial.SetColor("_TintColor", c);
        }

        void TryPickup()
        {
            if (_claimPending && Time.time < _nextClaimAttempt) return;
            _claimPending = true;
            _nextClaimAttempt = Time.time + 0.75f;
            SoulOrbNet.RequestPickup(Id);
        }

        private void OnDestroy()
        {
            if (_shellMaterial != null) Destroy(_shellMaterial); // per-orb copy
            // Id is null if Setup never ran. An orb shown again under the same id before this
            // deferred destroy keeps its entry.
            if (!string.IsNullOrEmpty(Id) && ById.TryGetValue(Id, out SoulOrb listed) && ReferenceEquals(listed, this)) ById.Remove(Id);
        }

        // ---------- pickup burst (purely client visual) ----------

        private static void SpawnPickupBurst(Vector3 position, Color color, float orbScale)
        {
            Material material = GetBurstMaterial(Neon(color));
            // Without a particle shader no burst is played.
            if (material == null) return;

            position = BurstOrigin(position);

            // Boss orbs give a faster, bigger burst.
            bool big = orbScale > NormalScale;
            float speed = BurstSpeed * (big ? 1.5f : 1f);
            float size = BurstParticleSize * (big ? 1.8f : 1f);
            for (int i = 0; i < BurstParticleCount; i++)
            {
                GameObject spark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(spark.GetComponent<Collider>());
                spark.name = "EEV_OrbBurst";
                spark.transform.position = position;
                spark.transform.localScale = Vector3.one * size;
                MeshRenderer r = spark.GetComponent<MeshRenderer>();
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.sharedMaterial = material;
                // Directions biased upwards.
                Vector3 dir = Random.onUnitSphere;
                // Before normalizing, y lies between 0.3 and 0.9, so every spark has an upward
                // component.
                dir.y = Mathf.Abs(dir.y) * 0.6f + 0.3f;
                dir.Normalize();
                // Each spark animates and destroys itself after BurstLifetime.
                spark.AddComponent<BurstParticle>().Init(dir * speed, BurstLifetime);
            }
        }

        // The burst starts just above the ground or water under the position, if one is found.
        private static Vector3 BurstOrigin(Vector3 position)
        {
            try
            {
                bool hasFloor = FloorBelow(position, out float floorY);
                bool hasWater = WaterSurfaceBelow(position, out float waterY);
                // If no height is resolved, or a query throws, the burst starts at the given
                // position.
                double? y = OrbHover.ResolveY(position.y, hasFloor, floorY, hasWater, waterY, SnapMargin);
                if (y.HasValue)
                    return new Vector3(position.x, (float)y.Value + BurstGroundOffset, position.z);
            }
            catch { }
            return position;
        }

        private static Material GetBurstMaterial(Color color)
        {
            int key = ColorKey(color);
            // A cached material that was destroyed fails the null test and is rebuilt.
            if (_burstMaterials.TryGetValue(key, out Material cached) && cached != null) return cached;

            Shader shader = FindShader("Legacy Shaders/Particles/Additive", "Particles/Additive", "Particles/Standard Unlit", "Sprites/Default");
            if (shader == null) return null;

            Material material = new Material(shader);
            material.name = "EEV_OrbBurst_" + key.ToString("X6");
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
            _burstMaterials[key] = material;
            return material;
        }

        /// <summary>
        /// Lifts a position to GroundOffset above the floor or water below; when none is found, or
        /// a query throws, the position comes back unchanged.
        /// </summary>
        internal static Vector3 SnapToGround(Vector3 position)
        {
            try
            {
                bool hasFloor = FloorBelow(position, out float floorY);
                bool hasWater = WaterSurfaceBelow(position, out float waterY);
                double? y = OrbHover.FlightFloorY(hasFloor, floorY, hasWater, waterY);
                if (y.HasValue)
                    return new Vector3(position.x, (float)y.Value + GroundOffset, position.z);
            }
            catch { }
            return position;
        }

        internal static int ColorKey(Color color)
        {
            // Color32 quantizes each channel to a byte and the key packs them as 0xRRGGBB with
            // alpha dropped; (1, 0.5, 0) becomes 0xFF8000.
            Color32 c = color;
            return c.r << 16 | c.g << 8 | c.b;
        }

        private static Color ColorOf(int key)
        {
            // Inverse of ColorKey with alpha 1; 0xFF8000 gives about (1, 0.502, 0).
            return new Color((key >> 16 & 255) / 255f, (key >> 8 & 255) / 255f, (key & 255) / 255f);
        }

        private static Material GetCoreMaterial(Color color)
        {
            int key = ColorKey(color);
            if (_coreMaterials.TryGetValue(key, out Material cached) && cached != null) return cached;

            if (_coreShader == null)
            {
                // Shaders are tried in the listed order, from self-illuminated to plain unlit.
                _coreShader = FindShader("Legacy Shaders/Self-Illumin/Diffuse", "Standard", "Legacy Shaders/Diffuse", "Diffuse", "Unlit/Color", "Sprites/Default");
                if (_coreShader == null && !_shaderMissingLogged)
                {
                    _shaderMissingLogged = true;
                    Plugin.Instance?.Log.LogWarning("Души: не найден непрозрачный шейдер — сердцевина будет серой (материал примитива).");
                }
            }
            // A null material leaves the primitive's default material on the core.
            if (_coreShader == null) return null;

            Material material = new Material(_coreShader);
            material.name = "EEV_SoulCore_" + key.ToString("X6");
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Emission is half the base color, so the core glows without saturating.
                material.SetColor("_EmissionColor", color * CoreEmission);
            }
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
            _coreMaterials[key] = material;
            return material;
        }

        private static Material GetShellMaterial(Color color)
        {
            int key = ColorKey(color);
            if (_shellMaterials.TryGetValue(key, out Material cached) && cached != null) return cached;

            if (_shellShader == null)
            {
                _shellShader = FindShader("Legacy Shaders/Particles/Additive", "Particles/Additive", "Particles/Standard Unlit", "Sprites/Default");
                if (_shellShader == null && !_shaderMissingLogged)
                {
                    _shaderMissingLogged = true;
                    Plugin.Instance?.Log.LogWarning("Души: не найден шейдер частиц — орбы будут без гало.");
                }
            }
            if (_shellShader == null) return null;

            // The shell uses the brightened color at the fixed shell alpha.
            Color c = Neon(color);
            c.a = ShellAlpha;
            Material material = new Material(_shellShader);
            material.name = "EEV_SoulShell_" + key.ToString("X6");
            if (material.HasProperty("_Color")) material.SetColor("_Color", c);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", c);

            _shellMaterials[key] = material;
            return material;
        }

        private static Shader FindShader(params string[] names)
        {
            foreach (string current in names)
            {
                // The first name that resolves wins.
                Shader shader = Shader.Find(current);
                if (shader != null) return shader;
            }
            return null;
        }

        private static Color Neon(Color color)
        {
            Color.RGBToHSV(color, out float h, out float s, out _);
            // Near-grey colors, saturation under 0.05, have no meaningful hue and get hue 0.5;
            // white thus becomes (0.1, 1, 1).
            if (s < 0.05f) h = 0.5f;
            // Brightness is forced to 1 and saturation raised to at least 0.9.
            Color neon = Color.HSVToRGB(h, Mathf.Max(s, 0.9f), 1f);
            neon.a = 1f;
            return neon;
        }

        private sealed class BurstParticle : MonoBehaviour
        {
            private Vector3 _velocity;
            private float _lifetime;
            private float _age;
            private Vector3 _startScale;

            internal void Init(Vector3 velocity, float lifetime)
            {
                _velocity = velocity;
                _lifetime = lifetime;
                // The start scale is captured here because Update shrinks from it.
                _startScale = transform.localScale;
            }

            private void Update()
            {
                _age += Time.deltaTime;
                if (_age >= _lifetime)
                {
                    Destroy(gameObject);
                    return;
                }
                float t = _age / _lifetime;
                // Outward speed eases from full to zero; t = 0.5 gives 0.75.
                float slow = 1f - t * t;
                transform.position += _velocity * slow * Time.deltaTime;
                // After 40% of the lifetime sparks also sink, faster as they age.
                if (t > 0.4f)
                    transform.position += Vector3.down * 1.5f * (t - 0.4f) * Time.deltaTime;
                // Size shrinks linearly to zero at the end of life.
                transform.localScale = _startScale * (1f - t);
            }
        }
    }
}
