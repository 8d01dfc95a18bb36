// Stand-in for the product's holo package library (Velletra.Holo): loads the JSON stand-in format, converts handedness, orders components by dependency.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Velletra.Base.Collections;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.Holo.HoloComponents;

namespace Velletra.Holo
{
    public class HoloRootMetadata
    {
        public bool LeftHanded;
    }

    public class HoloNode
    {
        public IHoloStreamComponent Component;
        internal readonly List<HoloNode> Children = new List<HoloNode>();
    }

    public class HoloRoot
    {
        /// <summary>Null when the package names no coordinate handedness.</summary>
        public HoloRootMetadata RootMetadata;
        public Dictionary<HoloComponentIdentifier, HoloNode> NodesById = new Dictionary<HoloComponentIdentifier, HoloNode>();
        internal readonly List<HoloNode> Roots = new List<HoloNode>();

        /// <summary>
        /// Every component once: the tree from its roots in package order, each parent before its children,
        /// and each component's dependencies before the component. visited collects the ids yielded.
        /// </summary>
        public IEnumerable<HoloNode> EnumerateAllChildrenDepthAndDependencyFirst(Set<HoloComponentIdentifier> visited) =>
            Roots.SelectMany(r => Visit(r, visited));

        private IEnumerable<HoloNode> Visit(HoloNode node, Set<HoloComponentIdentifier> visited)
        {
            if (!visited.Insert(node.Component.ComponentId)) yield break;
            foreach (var dep in node.Component.Dependencies)
                if (NodesById.TryGetValue(dep, out var depNode))
                    foreach (var n in Visit(depNode, visited)) yield return n;
            yield return node;
            foreach (var child in node.Children)
                foreach (var n in Visit(child, visited)) yield return n;
        }
    }

    /// <summary>
    /// Reads the JSON stand-in of a holo package:
    /// { "rootMetadata": { "leftHanded": false }, "components": [ { "type": "transform", "id": "t1", "parent": null, ... }, ... ] }.
    /// Vectors and colours are number arrays ([x,y,z], [x,y,z,w], [r,g,b,a]); a matrix is 12 numbers, the columns
    /// X axis, Y axis, Z axis, translation. Ids are strings; dependencies are derived from the references.
    /// </summary>
    public static class HoloIO
    {
        private class HoloDocument
        {
            public HoloRootMetadata RootMetadata = null;
            public List<AHoloStreamComponent> Components = new List<AHoloStreamComponent>();
        }

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            AllowOutOfOrderMetadataProperties = true,
            Converters =
            {
                new JsonStringEnumConverter(),
                new IdConverter(),
                new FloatsConverter<Float3>(3, f => new Float3(f[0], f[1], f[2])),
                new FloatsConverter<Float4>(4, f => new Float4(f[0], f[1], f[2], f[3])),
                new FloatsConverter<Color4F>(4, f => new Color4F(f[0], f[1], f[2], f[3])),
                new FloatsConverter<Matrix34>(12, f => new Matrix34(new Float3(f[0], f[1], f[2]), new Float3(f[3], f[4], f[5]),
                    new Float3(f[6], f[7], f[8]), new Float3(f[9], f[10], f[11]))),
            },
        };

        /// <summary>Reads exactly length bytes from stream; throws InvalidDataException on a malformed package.</summary>
        public static HoloRoot LoadHolo(Stream stream, long length)
        {
            var bytes = new byte[length];
            stream.ReadExactly(bytes);
            HoloDocument doc;
            try { doc = JsonSerializer.Deserialize<HoloDocument>(bytes, Options); }
            catch (JsonException e) { throw new InvalidDataException("Malformed holo package: " + e.Message, e); }
            if (doc == null) throw new InvalidDataException("Empty holo package");

            var holo = new HoloRoot { RootMetadata = doc.RootMetadata };
            foreach (var c in doc.Components)
            {
                if (c == null || c.ComponentId == null || !c.ComponentId.IsValid())
                    throw new InvalidDataException("Holo component without an id");
                if (!holo.NodesById.TryAdd(c.ComponentId, new HoloNode { Component = c }))
                    throw new InvalidDataException($"Duplicate holo component id '{c.ComponentId}'");
                c.Dependencies = References(c).Where(r => r != null && r.IsValid()).Distinct().ToList();
            }
            foreach (var c in doc.Components)
            {
                var node = holo.NodesById[c.ComponentId];
                if (c.ParentComponentId != null && holo.NodesById.TryGetValue(c.ParentComponentId, out var parent))
                    parent.Children.Add(node);
                else
                    holo.Roots.Add(node);
            }
            return holo;
        }

        private static IEnumerable<HoloComponentIdentifier> References(AHoloStreamComponent c)
        {
            switch (c)
            {
                case ObjectHoloStreamComponent o:
                    o.Materials ??= new List<HoloComponentIdentifier>();
                    o.Geometry ??= HoloComponentIdentifier.Nothing;
                    return o.Materials.Append(o.Geometry);
                case GenericMaterialAssetHoloStreamComponent m:
                    return m.TextureParameters?.Values ?? Enumerable.Empty<HoloComponentIdentifier>();
                default:
                    return Enumerable.Empty<HoloComponentIdentifier>();
            }
        }

        private class IdConverter : JsonConverter<HoloComponentIdentifier>
        {
            public override HoloComponentIdentifier Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) =>
                new HoloComponentIdentifier(reader.GetString());
            public override void Write(Utf8JsonWriter writer, HoloComponentIdentifier value, JsonSerializerOptions o) =>
                throw new NotSupportedException();
        }

        private class FloatsConverter<T> : JsonConverter<T>
        {
            private readonly int count;
            private readonly Func<float[], T> make;

            public FloatsConverter(int count, Func<float[], T> make)
            {
                this.count = count;
                this.make = make;
            }

            public override T Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
            {
                var f = JsonSerializer.Deserialize<float[]>(ref reader);
                if (f == null || f.Length != count) throw new JsonException($"Expected {count} numbers for {typeof(T).Name}");
                return make(f);
            }

            // Holo content is only read.
            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions o) =>
                throw new NotSupportedException();
        }
    }

    public class HandednessConversion
    {
        /// <summary>
        /// Converts a right-handed package to left-handed in place by mirroring Z: every transform becomes S*M*S
        /// (S = scale(1,1,-1)), recorded per component as (old, new); mesh vertices get -Z and reversed winding.
        /// A mirroring (negative-determinant) transform stays one; FactorScale reports it as a negative X scale.
        /// </summary>
        public void ConvertFromRightToLeftHandedAndFixNegativeScales(HoloRoot holo, Dictionary<HoloComponentIdentifier, Pair<Matrix34, Matrix34>> oldToNewTransforms)
        {
            foreach (var node in holo.NodesById.Values)
            {
                switch (node.Component)
                {
                    case TransformNodeHoloStreamComponent t:
                        t.Transform = Record(t.ComponentId, t.Transform, oldToNewTransforms);
                        break;
                    case ObjectHoloStreamComponent o:
                        o.OffsetTransform = Record(o.ComponentId, o.OffsetTransform, oldToNewTransforms);
                        break;
                    case GeometryAssetHoloStreamComponent g when g.Mesh != null:
                        MirrorMesh(g.Mesh);
                        break;
                }
            }
            if (holo.RootMetadata != null) holo.RootMetadata.LeftHanded = true;
        }

        private static Matrix34 Record(HoloComponentIdentifier id, Matrix34 old, Dictionary<HoloComponentIdentifier, Pair<Matrix34, Matrix34>> map)
        {
            var converted = MirrorZ(old);
            map[id] = new Pair<Matrix34, Matrix34>(old, converted);
            return converted;
        }

        internal static Matrix34 MirrorZ(Matrix34 m)
        {
            static Float3 S(Float3 v) => new Float3(v.X, v.Y, -v.Z);
            return new Matrix34(S(m.A), S(m.B), S(m.C) * -1, S(m.D));
        }

        private static void MirrorMesh(Mesh mesh)
        {
            for (int i = 0; i < mesh.Vertices.Count; i++)
                mesh.Vertices[i] = new Float3(mesh.Vertices[i].X, mesh.Vertices[i].Y, -mesh.Vertices[i].Z);
            for (int i = 0; i + 2 < mesh.Indices.Count; i += 3)
                (mesh.Indices[i + 1], mesh.Indices[i + 2]) = (mesh.Indices[i + 2], mesh.Indices[i + 1]);
        }
    }

    public static class HoloPreprocessing
    {
        /// <summary>Mirrors the keyframes of every animation track whose target's transform was converted.</summary>
        public static void FixupAllAnimations(HoloRoot holo, Dictionary<HoloComponentIdentifier, Pair<Matrix34, Matrix34>> oldToNewTransforms)
        {
            foreach (var clip in holo.NodesById.Values.Select(n => n.Component).OfType<AnimationClipHoloComponent>())
                foreach (var track in clip.Tracks.Where(t => t.Target != null && oldToNewTransforms.ContainsKey(t.Target)))
                    foreach (var key in track.Keys)
                        key.Transform = HandednessConversion.MirrorZ(key.Transform);
        }
    }
}
