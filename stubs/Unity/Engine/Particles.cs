// Stand-in for Unity (UnityEngine.ParticleSystem, its module structs, ParticleSystemRenderer and the particle enums):
// no particles are simulated. Each module is a small handle struct that writes through to its system, so a copy taken
// with `var main = ps.main;` changes the system, as the code expects.
using System;

namespace UnityEngine
{
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        private bool _playing;

        // Module values live here; the handle structs below read and write them.
        private MinMaxCurve _startLifetime = 5f, _startRotation = 0f, _startSize = 1f, _startSpeed = 5f;
        private MinMaxGradient _startColor = new Color(1f, 1f, 1f, 1f);
        private ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        private ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        private bool _loop = true, _playOnAwake = true;
        private float _duration = 5f, _gravityModifier;
        private int _maxParticles = 1000;

        private MinMaxCurve _rateOverTime = 10f;
        private Burst[] _bursts = new Burst[0];

        private MeshRenderer _shapeMeshRenderer;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private Vector3 _shapePosition, _shapeScale = new Vector3(1f, 1f, 1f);
        private bool _shapeEnabled = true;
        private float _shapeAngle = 25f, _shapeRadius = 1f;

        private bool _colorEnabled;
        private MinMaxGradient _colorOverLifetime = new Color(1f, 1f, 1f, 1f);

        private bool _sizeEnabled;
        private MinMaxCurve _sizeOverLifetime = 1f;

        private bool _velocityEnabled;
        private MinMaxCurve _velocityY = 0f;
        private ParticleSystemSimulationSpace _velocitySpace = ParticleSystemSimulationSpace.Local;

        private bool _limitEnabled, _limitMultiplyDrag = true;
        private MinMaxCurve _limitDrag = 0f;
        private float _limitDampen;

        private bool _sheetEnabled;
        private MinMaxCurve _sheetFrameOverTime = 0f;
        private ParticleSystemAnimationType _sheetAnimation = ParticleSystemAnimationType.WholeSheet;
        private int _sheetCycleCount = 1, _sheetTilesX = 1, _sheetTilesY = 1;

        private bool _lightsEnabled;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public LightsModule lights => new LightsModule(this);

        public void Play() => Play(true);
        /// <summary>
        /// withChildren is ignored, so child particle systems are not started, unlike Unity, where
        /// true also plays every child system.
        /// </summary>
        public void Play(bool withChildren) => _playing = true;
        /// <summary>
        /// Both arguments are ignored. Children keep their state, unlike Unity, where withChildren
        /// true stops them too.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => _playing = false;

        public struct MinMaxCurve
        {
            private readonly float _min, _max, _multiplier;
            private readonly AnimationCurve _curve;

            public MinMaxCurve(float min, float max) { _min = min; _max = max; _multiplier = 1f; _curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { _min = 0f; _max = 0f; _multiplier = multiplier; _curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            private readonly Color _min, _max;
            private readonly Gradient _gradient;

            public MinMaxGradient(Color min, Color max) { _min = min; _max = max; _gradient = null; }
            public MinMaxGradient(Gradient gradient) { _min = default; _max = default; _gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color, color);
        }

        public struct Burst
        {
            private readonly float _time;
            private readonly short _count;

            public Burst(float time, short count) { _time = time; _count = count; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem system) { _s = system; }

            public MinMaxCurve startLifetime { get => _s._startLifetime; set => _s._startLifetime = value; }
            public MinMaxCurve startRotation { get => _s._startRotation; set => _s._startRotation = value; }
            public MinMaxCurve startSize { get => _s._startSize; set => _s._startSize = value; }
            public MinMaxCurve startSpeed { get => _s._startSpeed; set => _s._startSpeed = value; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => _s._scalingMode; set => _s._scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._simulationSpace; set => _s._simulationSpace = value; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public bool playOnAwake { get => _s._playOnAwake; set => _s._playOnAwake = value; }
            /// <summary>
            /// The duration changes even while the system is playing, unlike Unity, which refuses
            /// that change with an error until the system has stopped.
            /// </summary>
            public float duration { get => _s._duration; set => _s._duration = value; }
            public float gravityModifier { get => _s._gravityModifier; set => _s._gravityModifier = value; }
            public int maxParticles { get => _s._maxParticles; set => _s._maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem system) { _s = system; }

            public MinMaxCurve rateOverTime { get => _s._rateOverTime; set => _s._rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => _s._bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s._shapeEnabled; set => _s._shapeEnabled = value; }
            public MeshRenderer meshRenderer { get => _s._shapeMeshRenderer; set => _s._shapeMeshRenderer = value; }
            public ParticleSystemShapeType shapeType { get => _s._shapeType; set => _s._shapeType = value; }
            public Vector3 position { get => _s._shapePosition; set => _s._shapePosition = value; }
            public Vector3 scale { get => _s._shapeScale; set => _s._shapeScale = value; }
            public float angle { get => _s._shapeAngle; set => _s._shapeAngle = value; }
            public float radius { get => _s._shapeRadius; set => _s._shapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s._colorEnabled; set => _s._colorEnabled = value; }
            public MinMaxGradient color { get => _s._colorOverLifetime; set => _s._colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s._sizeEnabled; set => _s._sizeEnabled = value; }
            public MinMaxCurve size { get => _s._sizeOverLifetime; set => _s._sizeOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s._velocityEnabled; set => _s._velocityEnabled = value; }
            public MinMaxCurve y { get => _s._velocityY; set => _s._velocityY = value; }
            public ParticleSystemSimulationSpace space { get => _s._velocitySpace; set => _s._velocitySpace = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s._limitEnabled; set => _s._limitEnabled = value; }
            public MinMaxCurve drag { get => _s._limitDrag; set => _s._limitDrag = value; }
            public bool multiplyDragByParticleVelocity { get => _s._limitMultiplyDrag; set => _s._limitMultiplyDrag = value; }
            public float dampen { get => _s._limitDampen; set => _s._limitDampen = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem _s;
            internal TextureSheetAnimationModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s._sheetEnabled; set => _s._sheetEnabled = value; }
            public MinMaxCurve frameOverTime { get => _s._sheetFrameOverTime; set => _s._sheetFrameOverTime = value; }
            public ParticleSystemAnimationType animation { get => _s._sheetAnimation; set => _s._sheetAnimation = value; }
            public int cycleCount { get => _s._sheetCycleCount; set => _s._sheetCycleCount = value; }
            public int numTilesX { get => _s._sheetTilesX; set => _s._sheetTilesX = value; }
            public int numTilesY { get => _s._sheetTilesY; set => _s._sheetTilesY = value; }
        }

        public struct LightsModule
        {
            private readonly ParticleSystem _s;
            internal LightsModule(ParticleSystem system) { _s = system; }

            public bool enabled { get => _s._lightsEnabled; set => _s._lightsEnabled = value; }
        }
    }
}
