/*
 * Runs a player slam attack and its effects in a Unity game. StartSlam speeds up the rider's
 * animator so the slam fits the weapon cooldown, aims at the nearest enemy, and schedules impact,
 * slice and end times that Update fires once each. The impact damages enemies in a circle ahead of
 * the player and bursts radial slashes; the slice damages enemies in a rectangle along the aim and
 * launches a falling arc. Curses are tracked per enemy id, deal damage every half second, and jump
 * to the nearest uncursed enemy when a cursed one dies. LateUpdate animates the spawned primitive
 * effects and destroys each effect and its cloned materials when its lifetime ends.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Game.Combat;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Managers;
using Assets.Scripts.Menu.Shop;
using UnityEngine;

using Random = UnityEngine.Random;
namespace Zenlania;

/// <summary>
/// Gravefang slam attack: a cooldown-scaled slam with a radial light-slash burst, then an automatic
/// falling sword-wave slice, plus a spreading curse.
/// </summary>
public class ZenlaniaRunner : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently awakened runner is the one reachable from outside.
    /// </summary>
    public static ZenlaniaRunner Instance;

    /// <summary>
    /// Shared effect colours; pose and fade code copies them and scales only the alpha.
    /// </summary>
    private static readonly Color CurseColor = new(0.85f, 0.04f, 0.05f, 0.85f);
    private static readonly Color SlashOuter = new(0.9f, 0.03f, 0.04f, 0.92f);
    private static readonly Color SlashCore = new(1f, 0.62f, 0.4f, 0.97f);
    private static readonly Color ScarColor = new(0.65f, 0.01f, 0.02f, 0.85f);

    /// <summary>
    /// Captured by StartSlam so its stats are read at impact and slice time rather than when the
    /// slam starts.
    /// </summary>
    private WeaponBase _slamWeapon;

    private Animator _anim;
    /// <summary>
    /// Makes the animator diagnostic log only on the first slam.
    /// </summary>
    private bool _animLogged;
    /// <summary>
    /// Slam animation length in seconds at speed 1; dividing it by the cooldown gives the playback
    /// speed.
    /// </summary>
    private const float SlamLength = 1.8666667f;

    /// <summary>
    /// Base material built once; FxMat hands out copies so each effect can fade its own colour
    /// without touching the others.
    /// </summary>
    private static Material _fxMat;
    private const float SliceTravel = 0.35f; // wave forms then advances
    private const float SliceFall = 0.22f;   // pitches down onto the strike spot
    private const float SliceLife = 0.8f;
    private const float SlashRadius = 2.6f;  // auto-slash quad edge (world yards)

    /// <summary>
    /// Quads per arc, so each BuildArc call adds 16 objects and 16 materials.
    /// </summary>
    private const int ArcSegs = 16;
    /// <summary>
    /// Keyed by enemy id, so cursing an enemy that is already cursed refreshes its entry instead of
    /// adding a second one.
    /// </summary>
    private readonly Dictionary<uint, CurseState> _cursed = new();
    /// <summary>
    /// Scratch list of ids to drop, filled during the dictionary loop and applied after it so the
    /// dictionary is not changed while being iterated.
    /// </summary>
    private readonly List<uint> _remove = new();
    /// <summary>
    /// A value of -1 means nothing is pending. Update resets each time to -1 before acting on it,
    /// so each stage fires once per slam.
    /// </summary>
    private float _slamImpactAt = -1, _sliceAt = -1, _slamEndAt = -1;
    /// <summary>
    /// Base damage of the last impact (24 until the first one); curse bursts and ticks scale from
    /// it.
    /// </summary>
    private float _lastDamageValue = 24f;
    /// <summary>
    /// Horizontal unit vector shared by the impact offset, slice hitbox and slice visuals.
    /// </summary>
    private Vector3 _aimDir = Vector3.forward;

    private readonly List<Wave> _waves = new();
    private readonly List<Slice> _slices = new();
    private readonly List<Ghost> _ghosts = new();
    private readonly List<Spark> _sparks = new();
    private readonly List<Radial> _radials = new();
    private const float RadialTravel = 0.3f;   // slash bursts outward quickly
    private const float RadialLife = 0.45f;

    /// <summary>
    /// Forwards a native object pointer to the base class constructor.
    /// </summary>
    public ZenlaniaRunner(IntPtr ptr) : base(ptr) { }

    private void Awake() => Instance = this;

    /// <summary>
    /// Per-enemy curse record: until is the expiry time, nextTick the next damage time, fx the
    /// floating orb, or null if creating it failed.
    /// </summary>
    private class CurseState
    {
        public Enemy enemy;
        public float until;
        public float nextTick;
        public GameObject fx;
    }

    /// <summary>Animator on the player's 3D rider (via playerRenderer); cached once found.</summary>
    private Animator FindAnimator()
    {
        MyPlayer player = MyPlayer.Instance;
        if (player == null) return null;
        // The cached animator is reused while its object still exists; otherwise it is looked up
        // again, first on the renderer, then on any child of the player.
        if (_anim != null && _anim.gameObject != null) return _anim;

        PlayerRenderer r = player.playerRenderer;
        _anim = r != null ? r.animator : null;
        if (_anim == null) _anim = player.GetComponentInChildren<Animator>();
        return _anim;
    }

    /// <summary>The object that actually faces its travel direction: the 3D rider when present.</summary>
    private Transform Facing()
    {
        MyPlayer player = MyPlayer.Instance;
        PlayerRenderer r = player.playerRenderer;
        // Prefers the rider object because the player root may not rotate to face travel.
        if (r != null && r.rendererObject != null) return r.rendererObject.transform;
        return player.transform;
    }

    public void StartSlam(WeaponBase w)
    {
        // A new slam is refused while the impact or slice of the previous one is still pending.
        if (_slamImpactAt > 0 || _sliceAt > 0) return;
        _slamWeapon = w;
        float cd = 1.3f;
        // Falls back to 1.3 s if GetCooldown throws, and never goes below 0.2 s.
        try { cd = Mathf.Max(0.2f, w.GetCooldown()); } catch { }
        // Example: cooldown 1.3 gives 1.8667 / 1.3 = 1.44x; cooldown 0.5 gives 3.73, clamped to 3;
        // cooldown 4 gives 0.47, clamped to 1, so the animation never plays slower than normal.
        float speed = Mathf.Clamp(SlamLength / cd, 1f, 3f);
        Animator anim = FindAnimator();
        if (anim != null) { anim.speed = speed; anim.SetTrigger("slam"); }
        if (!_animLogged) { _animLogged = true; Plugin.L.LogInfo(anim == null ? "Slam: no Animator found on player!" : $"Slam: animator '{anim.gameObject.name}' controller='{(anim.runtimeAnimatorController != null ? anim.runtimeAnimatorController.name : "null")}' speed={speed:0.00}"); }
        AimAtTarget();
        // Dividing by speed keeps impact and slice on the same animation frames at any speed; with
        // speed 1.44 the end time lands 1.3 s later, matching the cooldown.
        _slamImpactAt = Time.time + Plugin.ImpactTime.Value / speed;
        _sliceAt = Time.time + Plugin.SliceTime.Value / speed;
        _slamEndAt = Time.time + SlamLength / speed;
    }

    /// <summary>Snap the bound facing toward the nearest living enemy (or keep it if none). Returns whether a target was found.</summary>
    private bool AimAtTarget()
    {
        MyPlayer player = MyPlayer.Instance;
        if (player == null) return false;
        Enemy target = null;
        // A targeting exception is logged and the code falls back to the current facing.
        try { target = EnemyTargeting.GetEnemy(player.transform.position, Plugin.TargetRange.Value, 0, false, null); }
        catch (Exception e) { Plugin.L.LogWarning("targeting: " + e.Message); }

        Vector3 dir;
        if (target != null && !target.IsDeadOrDyingNextFrame())
        {
            dir = target.transform.position - player.transform.position;
            dir.y = 0;
        }
        else
        {
            dir = Facing().forward;
            dir.y = 0;
        }
        // If the direction is nearly zero, for example an enemy standing on the player, the
        // previous _aimDir is kept, but a found target is still reported.
        if (dir.sqrMagnitude < 0.01f) return target != null;
        _aimDir = dir.normalized;
        // Turns the rider to the aim; any exception is ignored so aiming still succeeds.
        try { player.playerRenderer?.ForceRotation(_aimDir); } catch { }
        return target != null;
    }

    /// <summary>
    /// Attack-area width floored at 0.3. It multiplies every radius, offset, length and effect
    /// scale below.
    /// </summary>
    private float Size(WeaponBase w) => Mathf.Max(0.3f, w.GetValue(EStat.AttackAreaWidth));

    /// <summary>Deal normal player weapon damage to one target.</summary>
    private void HitEnemy(Enemy e, float dmg, float kb, Vector3 dir, string src)
    {
        DamageContainer dc = DamageUtility.GetPlayerDamage(dmg, kb, dir, e, src);
        e.DamageFromPlayerWeapon(dc);
    }

    /// <summary>Living enemies of the current level.</summary>
    private List<Enemy> LiveEnemies()
    {
        var list = new List<Enemy>();
        // Builds a fresh list, so callers loop over a copy rather than the manager's dictionary.
        foreach (var kv in EnemyManager.Instance.enemies)
        {
            Enemy e = kv.Value;
            if (e != null && !e.IsDeadOrDyingNextFrame()) list.Add(e);
        }
        return list;
    }

    /// <summary>Ground-shaped circle at the strike point; included foes take normal weapon damage.</summary>
    private void DoSlamImpact()
    {
        MyPlayer player = MyPlayer.Instance;
        WeaponBase weapon = _slamWeapon;
        // Without a player, weapon or enemy manager the impact silently does nothing.
        if (player == null || weapon == null || EnemyManager.Instance == null) return;

        float dmg = weapon.GetValue(EStat.DamageBase);
        float kb = weapon.GetValue(EStat.KnockbackBase);
        float size = Size(weapon);
        // Remembered so later curse damage follows the weapon's current damage.
        _lastDamageValue = dmg;
        float r = Plugin.SlamRadius.Value * size;
        // The damage circle sits ImpactOffset times size ahead along the aim, while the radial
        // slash visuals stay centred on the player.
        Vector3 aoe = player.transform.position + _aimDir * (Plugin.ImpactOffset.Value * size);
        SpawnRadialSlashes(player.transform.position, r, size);

        foreach (Enemy e in LiveEnemies())
        {
            Vector3 d = e.transform.position - aoe;
            // Halving the vertical gap makes height count half: an enemy 2 units straight above
            // the centre measures as 1 unit away.
            d.y *= 0.5f;
            // Adding the collider radius means an enemy whose edge reaches the circle is still
            // hit.
            if (d.magnitude > r + e.collider.radius) continue;
            // Knockback points away from the player, not from the circle centre.
            Vector3 hitDir = e.transform.position - player.transform.position;
            hitDir.y = 0;
            HitEnemy(e, dmg, kb, hitDir.normalized, "Gravefang");
        }
    }

    /// <summary>The falling wave itself is the damage: enemies under its travelling rectangle are cut down.</summary>
    private void DoSlice()
    {
        MyPlayer player = MyPlayer.Instance;
        WeaponBase weapon = _slamWeapon;
        if (player == null || weapon == null || EnemyManager.Instance == null) return;

        // Re-aims at slice time so a target that moved since the slam started is still followed.
        AimAtTarget();

        float dmg = weapon.GetValue(EStat.DamageBase) * Plugin.SliceDamage.Value;
        float kb = weapon.GetValue(EStat.KnockbackBase);
        float size = Size(weapon);
        float len = Plugin.SliceRange.Value * size, halfW = Plugin.SliceWidth.Value * size;
        Vector3 origin = player.transform.position;
        SpawnSliceWave(origin, _aimDir, len, size);

        foreach (Enemy e in LiveEnemies())
        {
            // along is the distance along the aim. The perpendicular offset is what remains after
            // removing that. Example: aim (0,0,1), enemy at (1,0,3) gives along 3 and side offset
            // 1. It is hit if 3 ≤ len + radius and 1 ≤ halfW + radius.
            Vector3 d = e.transform.position - origin; d.y = 0;
            float along = Vector3.Dot(d, _aimDir);
            // Allows half a unit behind the player so enemies overlapping the player are caught.
            if (along < -0.5f || along > len + e.collider.radius) continue;
            if ((d - _aimDir * along).magnitude > halfW + e.collider.radius) continue;
            HitEnemy(e, dmg, kb, _aimDir, "Gravefang");
        }
    }

    /// <summary>
    /// A new entry gets its first tick half a second later plus an orb. An existing entry only has
    /// its expiry pushed back, keeping its tick schedule. burst adds immediate damage either way.
    /// </summary>
    public void Curse(Enemy e, bool burst)
    {
        if (e == null || e.IsDeadOrDyingNextFrame()) return;
        CurseState s;
        if (!_cursed.TryGetValue(e.id, out s))
        {
            s = new CurseState { enemy = e, nextTick = Time.time + 0.5f, fx = MakeCurseFx(e) };
            _cursed[e.id] = s;
        }
        s.until = Time.time + Plugin.CurseDuration.Value;
        if (burst) Hurt(e, _lastDamageValue * Plugin.CurseBurstDamage.Value);
    }

    private void Hurt(Enemy e, float amount)
    {
        if (e == null || e.IsDeadOrDyingNextFrame()) return;
        // Curse damage has no knockback, is tagged Burn, and goes through the non-weapon damage
        // path.
        DamageContainer dc = DamageUtility.GetPlayerDamage(amount, 0f, Vector3.zero, e, "Cursed");
        dc.damageEffect = EDamageEffect.Burn;
        e.DamageFromPlayerOther(dc);
    }

    private void Update()
    {
        try
        {
            float now = Time.time;
            // If both are due in the same frame, the impact runs before the slice.
            if (_slamImpactAt > 0 && now >= _slamImpactAt) { _slamImpactAt = -1; DoSlamImpact(); }
            if (_sliceAt > 0 && now >= _sliceAt) { _sliceAt = -1; DoSlice(); }
            if (_slamEndAt > 0 && now >= _slamEndAt)
            {
                _slamEndAt = -1;
                Animator a = FindAnimator();
                // Restores normal animator speed once the slam has played out.
                if (a != null) a.speed = 1f;
            }
            TickCurses();
        }
        catch (Exception e) { Plugin.L.LogError("Zenlania Update: " + e); _slamImpactAt = _sliceAt = _slamEndAt = -1; }
    }

    private void TickCurses()
    {
        if (_cursed.Count == 0) return;
        // With no player, all curses and their orbs are dropped at once.
        if (MyPlayer.Instance == null) { ClearAll(); return; }
        float now = Time.time;
        _remove.Clear();
        // Holds the position of a cursed enemy that died this pass; if several die, only the last
        // one seeds a spread, and only one spread happens per frame.
        Vector3? from = null;
        foreach (var kv in _cursed)
        {
            CurseState s = kv.Value;
            Enemy e = s.enemy;
            bool dead = e == null || e.IsDeadOrDyingNextFrame();
            // Expiry removes the curse without spreading it; only a death records a position.
            if (dead || now > s.until)
            {
                if (dead && e != null) from = e.transform.position;
                _remove.Add(kv.Key);
                continue;
            }
            // Keeps the orb 1.2 units above the enemy.
            if (s.fx != null) s.fx.transform.position = e.transform.position + Vector3.up * 1.2f;
            if (now >= s.nextTick)
            {
                s.nextTick = now + 0.5f;
                // The percentage multiplies maxHp directly, so it is a fraction. Example: 0.02 on
                // 1000 max HP adds 20 per tick, or 2 for bosses, on top of last damage times
                // CurseTickDamage.
                float pct = Plugin.CurseMaxHpPercent.Value * ((e.IsBoss() || e.IsStageBoss()) ? 0.1f : 1f);
                Hurt(e, _lastDamageValue * Plugin.CurseTickDamage.Value + e.maxHp * pct);
            }
        }
        // Destroys each removed curse's orb before dropping the entry.
        foreach (uint id in _remove)
        {
            CurseState s;
            if (_cursed.TryGetValue(id, out s) && s.fx != null) Destroy(s.fx);
            _cursed.Remove(id);
        }
        // A spread range of 0 or less turns spreading off.
        if (from != null && Plugin.CurseSpreadRange.Value > 0) Spread(from.Value);
    }

    private void Spread(Vector3 from)
    {
        if (EnemyManager.Instance == null) return;
        Enemy pick = null;
        // Starting at the range means only enemies strictly closer than it qualify, and the
        // nearest uncursed one wins.
        float best = Plugin.CurseSpreadRange.Value;
        foreach (var kv in EnemyManager.Instance.enemies)
        {
            Enemy e = kv.Value;
            if (e == null || e.IsDeadOrDyingNextFrame() || _cursed.ContainsKey(e.id)) continue;
            float d = Vector3.Distance(from, e.transform.position);
            if (d < best) { best = d; pick = e; }
        }
        // A spread curse deals no burst damage.
        if (pick != null) Curse(pick, false);
    }

    private void ClearAll()
    {
        foreach (CurseState s in _cursed.Values)
            if (s.fx != null) Destroy(s.fx);
        _cursed.Clear();
    }

    private static Material FxMat(Color c)
    {
        // Tries the shaders in order and builds the base material only on the first call.
        if (_fxMat == null)
        {
            Shader s = Shader.Find("Sprites/Default");
            if (s == null) s = Shader.Find("Unlit/Color");
            if (s == null) s = Shader.Find("Standard");
            _fxMat = new Material(s);
        }
        // Each call returns a new copy, which the effect lists destroy when the effect expires.
        var m = new Material(_fxMat);
        m.color = c;
        return m;
    }

    private static GameObject Prim(PrimitiveType t, string name, Color c)
    {
        GameObject o = GameObject.CreatePrimitive(t);
        o.name = name;
        var col = o.GetComponent<Collider>();
        // Removes the primitive's collider so visuals never block or collide with anything.
        if (col != null) Destroy(col);
        o.GetComponent<Renderer>().material = FxMat(c);
        return o;
    }

    private GameObject MakeCurseFx(Enemy e)
    {
        // Returns null on failure; the curse still works without an orb because every orb use
        // checks for null.
        try
        {
            GameObject o = Prim(PrimitiveType.Sphere, "ZenlaniaCurseFx", CurseColor);
            o.transform.localScale = Vector3.one * 0.55f;
            o.transform.position = e.transform.position + Vector3.up * 1.2f;
            return o;
        }
        catch (Exception ex) { Plugin.L.LogWarning("curse fx: " + ex.Message); return null; }
    }

    /// <summary>A ring of red glow billows outward from the strike.</summary>
    private void SpawnShockwave(Vector3 center, float radius)
    {
        // Starts as a flat 0.5-wide disc; LateUpdate grows its diameter to twice the radius over
        // 0.4 s while fading it.
        try
        {
            GameObject o = Prim(PrimitiveType.Cylinder, "GravefangShockwave", CurseColor);
            o.transform.position = center + Vector3.up * 0.1f;
            o.transform.localScale = new Vector3(0.5f, 0.03f, 0.5f);
            _waves.Add(new Wave { go = o, t0 = Time.time, radius = radius, mat = o.GetComponent<Renderer>().material });
        }
        catch (Exception e) { Plugin.L.LogWarning("shockwave fx: " + e.Message); }
    }

    /// <summary>Builds a curved Gravefang sword slash from chained quad segments.</summary>
    private static void BuildArc(Transform parent, float r, float thick, float width, float a0Deg, float a1Deg, Color c, List<Material> mats, List<Color> cols)
    {
        // Negative when the arc runs downward; 165 to -25 gives -190 / 16 = -11.875 degrees per
        // segment.
        float step = (a1Deg - a0Deg) / ArcSegs;
        for (int i = 0; i < ArcSegs; i++)
        {
            // Fraction sampled at each segment's middle.
            float arc = (i + 0.5f) / ArcSegs;                          // tip to tail
            float ang = Mathf.Deg2Rad * (a0Deg + step * (i + 0.5f));
            // Profile is 0 at both ends and peaks at 1 where arc^0.75 = 0.5 (arc ≈ 0.40). It
            // scales the thickness and width of each segment, so the blade tapers at both ends.
            float head = Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(arc, 0.75f)), 0.8f); // long tapered swish
            // Arc lies in the local YZ plane: 0 degrees points forward, 90 points up.
            Vector3 pos = new(0, Mathf.Sin(ang), Mathf.Cos(ang));          // along the arc (starts level/forward)
            Vector3 side = new Vector3(0, -Mathf.Cos(ang), Mathf.Sin(ang)) * Mathf.Sign(-step); // chord between segments
            GameObject seg = GameObject.CreatePrimitive(PrimitiveType.Quad); seg.name = "SlashSeg";
            var col = seg.GetComponent<Collider>(); if (col != null) Destroy(col);
            Material m = FxMat(c);
            seg.GetComponent<Renderer>().material = m;
            seg.transform.SetParent(parent, false);
            float len = Mathf.Max(0.02f, thick * head);
            // Sets the segment back by half its length so its outer edge sits on radius r.
            seg.transform.localPosition = pos * (r - len * 0.5f);
            // Points the quad's depth along the chord and its up along the radius.
            seg.transform.localRotation = Quaternion.LookRotation(side, pos);
            // 1.25x overlap hides the gaps between segments
            float s = r * Mathf.Abs(step) * Mathf.Deg2Rad * 1.25f;
            seg.transform.localScale = new Vector3(Mathf.Max(0.02f, width * head), len, s);
            // mats and cols stay index-aligned so pose code can reapply each base colour with a
            // faded alpha.
            mats.Add(m); cols.Add(c);
        }
    }

    /// <summary>Auto blade slash: a blood-red arc with a hot core arc layered on it.</summary>
    private void SpawnSliceWave(Vector3 origin, Vector3 dir, float len, float size)
    {
        try
        {
            GameObject root = new("GravefangFallingSlash");
            Slice s = new() { root = root, origin = origin, dir = dir, t0 = Time.time, len = len, size = size };
            // Built at unit radius; PoseSlice scales the root by SlashRadius times size.
            BuildArc(root.transform, 1f, 0.36f, 0.55f, 165f, -25f, SlashOuter, s.mats, s.baseCols);
            GameObject core = new("SlashCore"); core.transform.SetParent(root.transform, false);
            BuildArc(core.transform, 1.03f, 0.12f, 0.3f, 150f, -15f, SlashCore, s.mats, s.baseCols);
            _slices.Add(s);
            // Posing at age 0 right away keeps the arc from showing at the world origin for a
            // frame.
            PoseSlice(s, 0f);
            Plugin.L.LogDebug($"slash spawned: {s.mats.Count} segments, len {len:0.0}");
        }
        catch (Exception e) { Plugin.L.LogWarning("slice fx: " + e); }
    }

    /// <summary>Slam pose: a blade arc whipping down and forward with travel, tilt and fade-out age.</summary>
    private static void PoseSlice(Slice s, float t)
    {
        // wave forms quickly at the player, then advances and pitches down onto the strike spot
        float a = Mathf.Clamp01(t / SliceTravel);
        // Ease-out: at t = 0.175 s, a = 0.5 and the wave has covered 0.75 of len.
        float travel = s.len * (1f - (1f - a) * (1f - a));
        // Smoothstep over 0.22 s, so the pitch and drop ease in and out.
        float f = Mathf.Clamp01(t / SliceFall); f = f * f * (3f - 2f * f);
        float r = SlashRadius * s.size;
        float pitch = Mathf.Lerp(-70f, 22f, f);                                // -70 over the player, 22 at the strike spot
        float height = Mathf.Lerp(3.2f, 1.55f, f) * s.size; // from above the head onto the ground
        s.root.transform.rotation = Quaternion.LookRotation(s.dir, Vector3.up) * Quaternion.Euler(pitch, 0f, 0f);
        // Starts 1.2 × size ahead of the player, plus the distance travelled.
        s.root.transform.position = s.origin + s.dir * (1.2f * s.size + travel) + Vector3.up * height;
        s.root.transform.localScale = Vector3.one * r * Mathf.Lerp(0.85f, 1.15f, a);
        // Full alpha until 0.28 s, zero at 0.8 s (the slice lifetime); t = 0.54 gives 0.5.
        float alpha = 1f - Mathf.Clamp01((t - 0.28f) / 0.52f); // long hold, then fade across the last stretch
        for (int i = 0; i < s.mats.Count; i++)
        {
            Color col = s.baseCols[i]; col.a *= alpha;
            if (s.mats[i] != null) s.mats[i].color = col;
        }
    }

    /// <summary>Snapshot a set of the wave's strips that fades behind the swinging sword.</summary>
    private void SpawnGhost(Slice s)
    {
        // The clone's renderers hand back their own material instances, so the ghost fades and
        // later destroys them without touching the live slice.
        GameObject o = Instantiate(s.root);
        o.name = "SlashGhost";
        var g = new Ghost { go = o, mats = new(), cols = new(), t0 = Time.time };
        foreach (var r in o.GetComponentsInChildren<Renderer>())
        {
            Material m = r.material;
            // Records the colour as it is at this moment, already faded by the pose.
            g.mats.Add(m); g.cols.Add(m.color);
        }
        _ghosts.Add(g);
    }

    private void SpawnSparks(Vector3 at, Vector3 dir, int n, float size)
    {
        for (int i = 0; i < n; i++)
        {
            // Every third spark uses the hot core colour.
            GameObject o = Prim(PrimitiveType.Quad, "SlashSpark", (i % 3 == 0) ? SlashCore : SlashOuter);
            o.transform.position = at + Random.insideUnitSphere * 0.5f * size;
            o.transform.rotation = Random.rotation;
            o.transform.localScale = Vector3.one * Random.Range(0.12f, 0.25f) * size;
            // Initial velocity mixes push along dir, random scatter and an upward kick;
            // UpdateSlices then pulls it down at 14 units/s².
            var v = (dir * Random.Range(2f, 6f) + Random.insideUnitSphere * 5f + Vector3.up * Random.Range(2f, 6f)) * size;
            _sparks.Add(new Spark { go = o, m = o.GetComponent<Renderer>().material, vel = v, t0 = Time.time, life = Random.Range(0.3f, 0.55f) });
        }
    }

    /// <summary>Strip tip impact: a burst of hot sparks up off the ground plus a fading light pillar.</summary>
    private void SpawnEndBurst(Vector3 at, float size)
    {
        // 14 sparks, plus a pillar that reuses the ghost list so it fades out over 0.25 s.
        SpawnSparks(at + Vector3.up * 0.5f, Vector3.up, 14, size);
        GameObject o = Prim(PrimitiveType.Cylinder, "SlashPillar", SlashOuter);
        o.transform.position = at + Vector3.up * 2f * size;
        o.transform.localScale = new Vector3(0.9f * size, 2f * size, 0.9f * size);
        _ghosts.Add(new Ghost { go = o, mats = new() { o.GetComponent<Renderer>().material }, cols = new() { SlashOuter }, t0 = Time.time });
    }

    /// <summary>Automatic slam burst: two layered asymmetric light-slash rings (outward) plus a spark flare.</summary>
    private void SpawnRadialSlashes(Vector3 center, float radius, float size)
    {
        try
        {
            // Outer layer has 10 slashes at full radius and the inner layer 8 at 0.7 radius. Each
            // layer gets its own random start angle, and the inner one starts 0.07 s later.
            for (int layer = 0; layer < 2; layer++)
            {
                int n = layer == 0 ? 10 : 8;
                float offset = Random.Range(0f, 360f);
                for (int i = 0; i < n; i++)
                {
                    // Example: offset 20 with 10 slashes gives yaws 20, 56, 92 and so on.
                    float yaw = offset + 360f * i / n;
                    Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                    var r = new Radial
                    {
                        root = new GameObject("GravefangRadialSlash"),
                        center = center,
                        dir = dir,
                        t0 = Time.time + layer * 0.07f,
                        radius = radius * (layer == 0 ? 1f : 0.7f),
                        size = size,
                        roll = Random.Range(-55f, 55f), // asymmetric, chaotic
                        scale = (layer == 0 ? 1.5f : 1.1f) * size
                    };
                    // light arc plus a hot core line
                    BuildArc(r.root.transform, 1f, 0.34f, 0.5f, 150f, -10f, SlashOuter, r.mats, r.cols);
                    GameObject core = new("RadialCore"); core.transform.SetParent(r.root.transform, false);
                    BuildArc(core.transform, 1.03f, 0.11f, 0.28f, 135f, 0f, SlashCore, r.mats, r.cols);
                    // The delayed layer stays hidden until UpdateRadials sees its age reach zero.
                    r.root.SetActive(layer == 0); // front layer pops first, offset layers follow
                    _radials.Add(r);
                    PoseRadial(r, 0f);
                }
            }
            SpawnSparks(center + Vector3.up * 0.6f, Vector3.up, 16, size);
        }
        catch (Exception e) { Plugin.L.LogWarning("radial fx: " + e); }
    }

    private static void PoseRadial(Radial r, float t)
    {
        float a = Mathf.Clamp01(t / RadialTravel);
        float f = 1f - (1f - a) * (1f - a);
        // Distance eases out from 0.6 × size to the full radius over 0.3 s.
        float dist = Mathf.Lerp(0.6f * r.size, r.radius, f);
        float pitch = Mathf.Lerp(-45f, 25f, f);
        float height = 1.1f * r.size;
        r.root.transform.rotation = Quaternion.LookRotation(r.dir, Vector3.up) * Quaternion.Euler(pitch, 0f, r.roll);
        r.root.transform.position = r.center + r.dir * dist + Vector3.up * height;
        r.root.transform.localScale = Vector3.one * r.scale * Mathf.Lerp(0.6f, 1.2f, f);
        // Full alpha until 0.21 s, zero at 0.45 s; t = 0.33 gives 0.5.
        float alpha = 1f - Mathf.Clamp01((t - RadialTravel * 0.7f) / (RadialLife - RadialTravel * 0.7f));
        for (int i = 0; i < r.mats.Count; i++)
        {
            Color col = r.cols[i];
            col.a *= alpha;
            if (r.mats[i] != null) r.mats[i].color = col;
        }
    }

    private void UpdateRadials(float now)
    {
        // Walks backwards so RemoveAt does not skip entries.
        for (int i = _radials.Count - 1; i >= 0; i--)
        {
            Radial r = _radials[i];
            float age = now - r.t0;
            if (r.root == null || age >= RadialLife)
            {
                if (r.root != null) Destroy(r.root);
                foreach (Material m in r.mats) Destroy(m);
                _radials.RemoveAt(i);
                continue;
            }
            // The delayed layer has a negative age at first; it is neither posed nor expired until
            // its start time.
            if (age < 0f) continue;
            if (!r.root.activeSelf) r.root.SetActive(true);
            PoseRadial(r, age);
        }
    }

    /// <summary>Pose + ghost + spark simulation for the auto-slash fx (called once per frame from LateUpdate).</summary>
    private void UpdateSlices(float now)
    {
        float dt = Time.deltaTime;
        // Radials are advanced first, then slices, ghosts and sparks.
        UpdateRadials(now);
        for (int i = _slices.Count - 1; i >= 0; i--)
        {
            Slice s = _slices[i];
            float age = now - s.t0;
            if (s.root == null || age >= SliceLife)
            {
                if (s.root != null) Destroy(s.root);
                foreach (Material m in s.mats) Destroy(m);
                _slices.RemoveAt(i);
                continue;
            }
            PoseSlice(s, age);
            // During the travel phase it drops a ghost and two sparks every 0.045 s, about 8 of
            // each over 0.35 s.
            if (age < SliceTravel && now >= s.nextGhost)
            {
                s.nextGhost = now + 0.045f;
                SpawnGhost(s);
                // debris trails out along the wave as it travels
                SpawnSparks(s.root.transform.position - Vector3.up * SlashRadius * s.size * 0.6f, s.dir, 2, s.size);
            }
            // The burst flag makes the end burst fire once, at the point the wave has fully
            // travelled to.
            if (!s.burst && age >= SliceTravel)
            {
                s.burst = true;
                SpawnEndBurst(s.origin + s.dir * (1.2f * s.size + s.len), s.size);
            }
        }
        for (int i = _ghosts.Count - 1; i >= 0; i--)
        {
            Ghost g = _ghosts[i];
            // Ghosts live 0.25 s, fading from 55% of their snapshot alpha to zero.
            float f = (now - g.t0) / 0.25f;
            if (g.go == null || f >= 1f)
            {
                if (g.go != null) Destroy(g.go);
                foreach (Material m in g.mats) Destroy(m);
                _ghosts.RemoveAt(i);
                continue;
            }
            for (int k = 0; k < g.mats.Count; k++)
            {
                Color col = g.cols[k];
                col.a *= 0.55f * (1f - f);
                if (g.mats[k] != null) g.mats[k].color = col;
            }
        }
        for (int i = _sparks.Count - 1; i >= 0; i--)
        {
            Spark s = _sparks[i];
            float f = (now - s.t0) / s.life;
            if (s.go == null || f >= 1f)
            {
                if (s.go != null) Destroy(s.go);
                Destroy(s.m);
                _sparks.RemoveAt(i);
                continue;
            }
            // Gravity, then position, then shrink by about 1.5 × dt per frame, with alpha falling
            // linearly over the spark's life.
            s.vel += Vector3.down * 14f * dt;
            s.go.transform.position += s.vel * dt;
            s.go.transform.localScale *= (1f - 1.5f * dt);
            Color col = s.m.color; col.a = 1f - f; s.m.color = col;
        }
    }

    private void LateUpdate()
    {
        float now = Time.time;
        UpdateSlices(now);
        for (int i = _waves.Count - 1; i >= 0; i--)
        {
            Wave w = _waves[i];
            // Shockwaves live 0.4 s, easing out to twice their radius while alpha falls from 0.85.
            float f = (now - w.t0) / 0.4f;
            if (w.go == null || f >= 1f)
            {
                if (w.go != null) Destroy(w.go);
                _waves.RemoveAt(i);
                continue;
            }
            float d = Mathf.Lerp(0.5f, w.radius * 2f, 1f - (1f - f) * (1f - f));
            w.go.transform.localScale = new Vector3(d, 0.03f, d);
            Color c = CurseColor; c.a = 0.85f * (1f - f);
            w.mat.color = c;
        }
        // cursed orbs pulse gently while they're showing
        float orbScale = 0.45f + 0.15f * Mathf.Sin(now * 8f);
        foreach (CurseState s in _cursed.Values)
            if (s.fx != null) s.fx.transform.localScale = Vector3.one * orbScale;
    }

    /// <summary>
    /// Expanding ground ring from SpawnShockwave.
    /// </summary>
    private class Wave
    {
        public GameObject go;
        public float t0, radius;
        public Material mat;
    }

    private class Slice
    {
        public GameObject root, scar;
        public Material sm;
        public Vector3 origin, dir;
        /// <summary>
        /// nextGhost starts at 0, so the first update after spawning always drops a ghost.
        /// </summary>
        public float t0, len, size, nextGhost;
        /// <summary>
        /// Set once the end burst has fired.
        /// </summary>
        public bool burst;
        public readonly List<Material> mats = new();
        public readonly List<Color> baseCols = new();
    }

    /// <summary>
    /// Fading snapshot or pillar. mats and cols are index-aligned, and the materials are destroyed
    /// with it.
    /// </summary>
    private class Ghost
    {
        public GameObject go;
        public List<Material> mats;
        public List<Color> cols;
        public float t0;
    }

    /// <summary>
    /// Falling debris quad with its own lifetime of 0.3 to 0.55 s.
    /// </summary>
    private class Spark
    {
        public GameObject go;
        public Material m;
        public Vector3 vel;
        public float t0, life;
    }

    /// <summary>One outward light slash of the slam's radial burst.</summary>
    private class Radial
    {
        public GameObject root;
        public Vector3 center, dir;
        /// <summary>
        /// t0 may lie in the future for the delayed layer. roll is a random tilt of up to 55
        /// degrees either way about the forward axis.
        /// </summary>
        public float t0, radius, size, roll, scale;
        public readonly List<Material> mats = new();
        public readonly List<Color> cols = new();
    }
}
