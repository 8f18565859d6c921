// Stand-in for Unity's particle system (UnityEngine): the system and its modules keep the
// settings they are given; nothing is emitted, simulated or drawn. The modules
// are classes here so that a module taken into a local keeps writing to its system, as in Unity.
namespace UnityEngine
{
    /// <summary>
    /// Holds particle settings only: Emit ignores its count, and Play, Stop and Emit touch no
    /// particles and no child systems, unlike Unity.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f;
        public Material trailMaterial;
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float c) { constantMin = constantMax = c; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float mult, AnimationCurve c) { constantMin = constantMax = 0f; curveMultiplier = mult; curve = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color c) { colorMin = colorMax = c; gradient = null; }
            public MinMaxGradient(Color a, Color b) { colorMin = a; colorMax = b; gradient = null; }
            public MinMaxGradient(Gradient g) { colorMin = colorMax = Color.white; gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }

        public class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5f, gravityModifier;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
        }
        public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        public class ShapeModule { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f, radiusThickness = 1f, angle = 25f; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z; }
        public class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit; public float dampen; }
        public class TextureSheetAnimationModule { public bool enabled; public int numTilesX = 1, numTilesY = 1; public MinMaxCurve frameOverTime, startFrame; }
        public class TrailModule { public bool enabled, inheritParticleColor, dieWithParticles = true; public MinMaxCurve lifetime, widthOverTrail = 1f; }
        public class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality;
            public MinMaxCurve bounce, dampen, lifetimeLoss;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public TrailModule trails { get; } = new TrailModule();
        public CollisionModule collision { get; } = new CollisionModule();

        /// <summary>
        /// Starts false even when main.playOnAwake is set, because nothing here plays the system on
        /// Awake as Unity does; Play and Stop only flip it and ignore withChildren.
        /// </summary>
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior how) => isPlaying = false;
        public void Emit(int n) { }
    }
}
