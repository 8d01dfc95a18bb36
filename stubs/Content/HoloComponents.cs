// Stand-in for the product's holo content model (Velletra.Holo.HoloComponents): the components of a holo package, read from the JSON stand-in format.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Velletra.Base.Graphics;
using Velletra.Base.Math;

namespace Velletra.Holo.HoloComponents
{
    /// <summary>Names a component of a holo package; Nothing (empty id) marks an empty reference.</summary>
    public sealed class HoloComponentIdentifier : IEquatable<HoloComponentIdentifier>
    {
        public static readonly HoloComponentIdentifier Nothing = new HoloComponentIdentifier("");

        public string ComponentId { get; }

        public HoloComponentIdentifier(string componentId) { ComponentId = componentId ?? ""; }

        public bool IsValid() => ComponentId.Length > 0;
        public bool Equals(HoloComponentIdentifier other) => other is not null && other.ComponentId == ComponentId;
        public override bool Equals(object obj) => Equals(obj as HoloComponentIdentifier);
        public override int GetHashCode() => ComponentId.GetHashCode();
        public override string ToString() => ComponentId;
    }

    public interface IHoloStreamComponent
    {
        HoloComponentIdentifier ComponentId { get; }
        string ComponentTypeId { get; }
        /// <summary>Components that must be loaded before this one (geometry, materials, textures it references).</summary>
        List<HoloComponentIdentifier> Dependencies { get; }
        HoloComponentIdentifier ParentComponentId { get; }
    }

    /// <summary>Base of the components; "type" in the JSON selects the class.</summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(TransformNodeHoloStreamComponent), "transform")]
    [JsonDerivedType(typeof(ObjectHoloStreamComponent), "object")]
    [JsonDerivedType(typeof(GeometryAssetHoloStreamComponent), "geometry")]
    [JsonDerivedType(typeof(ProceduralGeometryAssetHoloStreamComponent), "proceduralGeometry")]
    [JsonDerivedType(typeof(GenericMaterialAssetHoloStreamComponent), "material")]
    [JsonDerivedType(typeof(TextureAssetHoloStreamComponent), "texture")]
    [JsonDerivedType(typeof(LightHoloComponent), "light")]
    [JsonDerivedType(typeof(AnimationClipHoloComponent), "animationClip")]
    public abstract class AHoloStreamComponent : IHoloStreamComponent
    {
        [JsonPropertyName("id")] public HoloComponentIdentifier ComponentId { get; set; }
        [JsonPropertyName("parent")] public HoloComponentIdentifier ParentComponentId { get; set; }
        [JsonIgnore] public string ComponentTypeId => GetType().Name;
        [JsonIgnore] public List<HoloComponentIdentifier> Dependencies { get; set; } = new List<HoloComponentIdentifier>();

        internal static readonly Matrix34 Identity = new Matrix34(new Float3(1, 0, 0), new Float3(0, 1, 0), new Float3(0, 0, 1), default);
    }

    public class TransformNodeHoloStreamComponent : AHoloStreamComponent
    {
        public string Name;
        public bool DefaultActive = true;
        public Matrix34 Transform = Identity;
    }

    public class ObjectHoloStreamComponent : AHoloStreamComponent
    {
        public string Name;
        public bool DefaultActive = true;
        public Matrix34 OffsetTransform = Identity;
        public List<HoloComponentIdentifier> Materials = new List<HoloComponentIdentifier>();
        public HoloComponentIdentifier Geometry = HoloComponentIdentifier.Nothing;
    }

    public class GeometryAssetHoloStreamComponent : AHoloStreamComponent
    {
        public Mesh Mesh;
    }

    public enum ProceduralShapeEnum { Box, Plane }

    /// <summary>A mesh given by shape and size, centred on the origin (a plane lies in XZ).</summary>
    public class ProceduralMeshDescription
    {
        public ProceduralShapeEnum Shape;
        public Float3 Size = new Float3(1, 1, 1);

        public Mesh BuildProceduralMesh()
        {
            var m = new Mesh();
            float x = Size.X / 2, y = Size.Y / 2, z = Size.Z / 2;
            if (Shape == ProceduralShapeEnum.Plane)
            {
                m.Vertices.AddRange(new[] { new Float3(-x, 0, -z), new Float3(-x, 0, z), new Float3(x, 0, z), new Float3(x, 0, -z) });
                m.Indices.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
                return m;
            }
            for (int i = 0; i < 8; i++)
                m.Vertices.Add(new Float3((i & 1) != 0 ? x : -x, (i & 2) != 0 ? y : -y, (i & 4) != 0 ? z : -z));
            // Two triangles per face; each one's cross(b - a, c - a) points out of the box (a plane faces +Y).
            m.Indices.AddRange(new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 });
            return m;
        }
    }

    public class ProceduralGeometryAssetHoloStreamComponent : AHoloStreamComponent
    {
        public ProceduralMeshDescription Mesh = new ProceduralMeshDescription();
    }

    public class GenericMaterialAssetHoloStreamComponent : AHoloStreamComponent
    {
        public string Name;
        public string Shader;
        public Dictionary<string, Color4F> ColorParameters = new Dictionary<string, Color4F>();
        /// <summary>Scalars, and booleans stored as scalars (above 0.5 is true).</summary>
        public Dictionary<string, float> ScalarParameters = new Dictionary<string, float>();
        public Dictionary<string, Float4> VectorParameters = new Dictionary<string, Float4>();
        /// <summary>Shader texture slot to the texture component it uses.</summary>
        public Dictionary<string, HoloComponentIdentifier> TextureParameters = new Dictionary<string, HoloComponentIdentifier>();
        public Dictionary<string, bool> KeywordParameters = new Dictionary<string, bool>();
        public Dictionary<string, string> CustomParameters = new Dictionary<string, string>();
    }

    /// <summary>An image: its encoded bytes (base64 in the JSON) and their file extension.</summary>
    public class TextureAssetHoloStreamComponent : AHoloStreamComponent
    {
        public string Name;
        public string Extension;
        public byte[] Data;
    }

    public enum LightShadowTypeEnum { None, Hard, Soft }

    public class LightHoloComponent : AHoloStreamComponent
    {
        public enum LightTypeEnum { Directional, Point, Spot, Area }

        public LightTypeEnum LightType = LightTypeEnum.Point;
        public float SpotAngleInner = 30;
        public float SpotAngleOuter = 45;
        public LightShadowTypeEnum ShadowType;
        public float LightIntensity = 1;
        public Color4F LightColor = Color4F.White;
        public float LightIndirectMultiplier = 1;
        public float LightRange = 10;
        public float ShadowStrength = 1;
        public bool LightEnable = true;
    }

    /// <summary>Transform keyframes for the components an animation moves.</summary>
    public class AnimationClipHoloComponent : AHoloStreamComponent
    {
        public class Key { public float Time; public Matrix34 Transform = Identity; }
        public class Track { public HoloComponentIdentifier Target; public List<Key> Keys = new List<Key>(); }

        public string Name;
        public List<Track> Tracks = new List<Track>();
    }
}
