// Stand-in for Unity's animation and particles (no animation or particle simulation here): an animator keeping layers, states, crossfades, parameters; particle systems keeping settings and play state; curves and gradients.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine;

public struct AnimatorStateInfo
{
    public int shortNameHash, fullPathHash;
    public float normalizedTime, length;
    public bool IsName(string name) { int h = Animator.StringToHash(name); return h == shortNameHash || h == fullPathHash; }
}

// Stand-in: states are given by AddState (layer 0, "Base Layer", exists; AddLayer adds more); every state lasts 1 s,
// so normalizedTime counts seconds. A layer starts on its first state and goes back to it when the animator is disabled.
// Per-instance data is copied on first use by a copy (Instantiate shares reference fields), starting from the defaults.
public class Animator : MonoBehaviour
{
    class Layer
    {
        public string name, current, next;
        public List<string> states = new();
        public float time, nextTime, fade, fadeTime;
        public Layer Fresh() => new Layer { name = name, states = states, current = states.FirstOrDefault() };
    }
    class Data
    {
        public List<Layer> layers = new List<Layer> { new Layer { name = "Base Layer" } };
        public Dictionary<string, object> p = new();
        public List<string> played = new();
        public Data Copy() => new Data { layers = layers.Select(l => l.Fresh()).ToList(), p = new Dictionary<string, object>(p) };
    }
    Data data;
    int owner;
    Data D { get { int id = GetInstanceID(); if (owner != id) { data = data?.Copy() ?? new Data(); owner = id; } return data; } }
    List<Layer> L => D.layers;

    public float speed = 1f;
    public bool keepAnimatorStateOnDisable;
    /// <summary>
    /// Played has no counterpart in Unity's Animator: it lists, in call order, each state that Play
    /// or CrossFadeInFixedTime switched to or began fading toward.
    /// </summary>
    public List<string> Played => D.played;
    public int AddLayer(string name) { L.Add(new Layer { name = name }); return L.Count - 1; }
    public void AddState(string name, int layer = 0)
    {
        Layer l = L[layer];
        if (l.states.Contains(name)) return;
        l.states = new List<string>(l.states) { name };
        if (l.current == null) l.current = name;
    }
    public int GetLayerIndex(string layerName) => L.FindIndex(l => l.name == layerName);

    // CRC32 of the UTF-8 name, as Unity hashes state and parameter names.
    public static int StringToHash(string name)
    {
        uint c = ~0u;
        foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1));
        }
        return (int)~c;
    }
    public bool HasState(int layerIndex, int stateID) =>
        layerIndex >= 0 && layerIndex < L.Count && L[layerIndex].states.Any(s => StringToHash(s) == stateID || StringToHash(L[layerIndex].name + "." + s) == stateID);

    Layer Find(string stateName, int layer, out string state)
    {
        state = null;
        for (int i = 0; i < L.Count; i++)
        {
            if (layer >= 0 && i != layer) continue;
            Layer l = L[i];
            state = l.states.FirstOrDefault(s => s == stateName || l.name + "." + s == stateName);
            if (state != null) return l;
        }
        Debug.LogWarning($"Animator.GotoState: State could not be found: {stateName}");
        return null;
    }

    public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
    {
        Layer l = Find(stateName, layer, out string s);
        bool keep = float.IsNegativeInfinity(normalizedTime);
        if (l == null || (s == l.current && l.next == null && keep)) return;
        (l.current, l.next, l.time) = (s, null, keep ? 0f : normalizedTime);
        Played.Add(s);
    }

    /// <summary>
    /// normalizedTransitionTime is ignored here, unlike Unity, which starts the transition part way
    /// through by it. A duration of zero or less switches the state at once, with fixedTimeOffset
    /// as its time.
    /// </summary>
    public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
    {
        Layer l = Find(stateName, layer, out string s);
        if (l == null || l.next == s) return;
        if (fixedTransitionDuration <= 0f) (l.current, l.next, l.time) = (s, null, fixedTimeOffset);
        else (l.next, l.nextTime, l.fade, l.fadeTime) = (s, fixedTimeOffset, 0f, fixedTransitionDuration);
        Played.Add(s);
    }

    static AnimatorStateInfo Info(Layer l, string s, float t) => s == null ? default : new AnimatorStateInfo { shortNameHash = StringToHash(s), fullPathHash = StringToHash(l.name + "." + s), normalizedTime = t, length = 1f };
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { Layer l = L[layerIndex]; return Info(l, l.current, l.time); }
    public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { Layer l = L[layerIndex]; return Info(l, l.next, l.nextTime); }
    public bool IsInTransition(int layerIndex) => L[layerIndex].next != null;

    T Get<T>(string n) => D.p.TryGetValue(n, out object v) && v is T t ? t : default;
    /// <summary>
    /// Any name is stored without a warning, where Unity sets only parameters defined in the
    /// controller and warns about the others. GetFloat gives 0 for a name that was never set.
    /// </summary>
    public void SetFloat(string name, float value) => D.p[name] = value;
    public float GetFloat(string name) => Get<float>(name);

    void Awake() => _ = D;
    void Update()
    {
        float dt = Time.deltaTime * speed;
        foreach (Layer l in L)
        {
            l.time += dt;
            if (l.next != null && (l.fade += dt) >= l.fadeTime) (l.current, l.time, l.next) = (l.next, l.nextTime + dt, null);
            else if (l.next != null) l.nextTime += dt;
        }
    }
    void OnDisable()
    {
        if (keepAnimatorStateOnDisable) return;
        foreach (Layer l in L) (l.current, l.next, l.time) = (l.states.FirstOrDefault(), null, 0f);
    }
}

public struct Keyframe
{
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}

// Cubic Hermite between keys, clamped outside them; an infinite tangent holds the left key (a step).
public class AnimationCurve
{
    Keyframe[] k = new Keyframe[0];
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    public Keyframe[] keys { get => (Keyframe[])k.Clone(); set => k = (value ?? new Keyframe[0]).OrderBy(x => x.time).ToArray(); }
    public float Evaluate(float time)
    {
        if (k.Length == 0) return 0f;
        if (time <= k[0].time) return k[0].value;
        if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
        int i = 0;
        while (k[i + 1].time < time) i++;
        Keyframe a = k[i], b = k[i + 1];
        float dt = b.time - a.time;
        if (dt <= 0f || float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
        float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * a.outTangent * dt + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * b.inTangent * dt;
    }
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
}

public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

// Blends linearly between keys (held flat before the first and after the last); default white, opaque.
public class Gradient
{
    GradientColorKey[] c = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    GradientAlphaKey[] a = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
    /// <summary>
    /// Keys always blend here. Unity's Gradient also has a mode property, whose fixed setting steps
    /// between keys instead, and this stub has no such property.
    /// </summary>
    public GradientColorKey[] colorKeys { get => (GradientColorKey[])c.Clone(); set => c = value.OrderBy(x => x.time).ToArray(); }
    public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])a.Clone(); set => a = value.OrderBy(x => x.time).ToArray(); }
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    static float At(IEnumerable<(float t, float v)> keys, float t)
    {
        var k = keys.ToArray();
        if (k.Length == 0) return 1f;
        for (int i = 0; i < k.Length; i++) if (t <= k[i].t) return i == 0 ? k[0].v : Mathf.Lerp(k[i - 1].v, k[i].v, Mathf.InverseLerp(k[i - 1].t, k[i].t, t));
        return k[k.Length - 1].v;
    }
    public Color Evaluate(float time) => new Color(At(c.Select(x => (x.time, x.color.r)), time), At(c.Select(x => (x.time, x.color.g)), time),
        At(c.Select(x => (x.time, x.color.b)), time), At(a.Select(x => (x.time, x.alpha)), time));
}

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Donut = 17, Rectangle = 18 }
public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

public class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode;
    public float velocityScale, lengthScale = 2f, maxParticleSize = 0.5f;
}

// No particles are simulated. Playing emits until Stop (or, without loop, until duration has passed); after that it
// stays playing for the longest start lifetime, as the last particles would. The module structs write through to
// the settings kept as plain fields here (so Instantiate copies them).
[RequireComponent(typeof(ParticleSystemRenderer))]
public class ParticleSystem : MonoBehaviour
{
    bool playing, emitting;
    float age, linger;
    internal bool playOnAwake = true, loop = true, shapeOn = true, colorOn, sizeOn, limitOn;
    internal float duration = 5f, radius = 1f, radiusThickness = 1f, dampen;
    internal int maxParticles = 1000;
    internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
    internal ParticleSystemSimulationSpace simulationSpace;
    internal MinMaxCurve startSpeed = 5f, startLifetime = 5f, startSize = 1f, gravityModifier = 0f, rateOverTime = 10f, sizeCurve = 1f, limit = 1f, drag = 0f;
    internal MinMaxGradient startColor = Color.white, colorGradient = new Gradient();
    internal Burst[] bursts = new Burst[0];
    internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
    internal Vector3 shapeScale = Vector3.one, shapeRotation;

    public bool isEmitting => emitting;
    public MainModule main => new MainModule { s = this };
    public EmissionModule emission => new EmissionModule { s = this };
    public ShapeModule shape => new ShapeModule { s = this };
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
    public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = this };

    IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    public void Play(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) (p.age, p.playing, p.emitting, p.linger) = (p.emitting ? p.age : 0f, true, true, 0f); }
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (ParticleSystem p in Systems(withChildren))
        {
            if (p.emitting) p.linger = p.startLifetime.Max;
            p.emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.playing = false;
        }
    }

    void OnEnable() { if (playOnAwake) Play(false); }
    void Update()
    {
        if (!playing) return;
        if (emitting) { age += Time.deltaTime; if (!loop && age >= duration) { emitting = false; linger = startLifetime.Max; } }
        else if ((linger -= Time.deltaTime) <= 0f) playing = false;
    }

    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode;
        public float constantMin, constantMax, curveMultiplier;
        /// <summary>
        /// The stub keeps a single curve. Unity's MinMaxCurve also has curveMin and curveMax for
        /// the TwoCurves mode, so Max here reads only this curve in every curve mode.
        /// </summary>
        public AnimationCurve curve;
        public float constant { get => constantMax; set => constantMax = value; }
        public MinMaxCurve(float constant) : this() { constantMax = constant; }
        public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        internal float Max => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier * (curve?.keys.Select(x => x.value).DefaultIfEmpty(0f).Max() ?? 0f);
    }

    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color color;
        public Gradient gradient;
        public MinMaxGradient(Color color) : this() { this.color = color; }
        public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }

    public struct Burst { public float time; public MinMaxCurve count; public Burst(float time, short count) { this.time = time; this.count = count; } }

    public struct MainModule
    {
        internal ParticleSystem s;
        public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
        public bool loop { get => s.loop; set => s.loop = value; }
        public float duration { get => s.duration; set => s.duration = value; }
        public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
        public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
        public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
        public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
    }

    public struct EmissionModule
    {
        internal ParticleSystem s;
        public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        public void SetBursts(Burst[] bursts) => s.bursts = (Burst[])bursts.Clone();
        public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, s.bursts.Length); Array.Copy(s.bursts, bursts, n); return n; }
    }

    public struct ShapeModule
    {
        internal ParticleSystem s;
        public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
        public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
        public float radius { get => s.radius; set => s.radius = value; }
        public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
        public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
    }

    public struct ColorOverLifetimeModule
    {
        internal ParticleSystem s;
        public bool enabled { get => s.colorOn; set => s.colorOn = value; }
        public MinMaxGradient color { get => s.colorGradient; set => s.colorGradient = value; }
    }

    public struct SizeOverLifetimeModule
    {
        internal ParticleSystem s;
        public bool enabled { get => s.sizeOn; set => s.sizeOn = value; }
        public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; }
    }

    public struct LimitVelocityOverLifetimeModule
    {
        internal ParticleSystem s;
        public bool enabled { get => s.limitOn; set => s.limitOn = value; }
        public MinMaxCurve limit { get => s.limit; set => s.limit = value; }
        public float dampen { get => s.dampen; set => s.dampen = value; }
        public MinMaxCurve drag { get => s.drag; set => s.drag = value; }
    }
}
