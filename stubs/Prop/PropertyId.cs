// Stand-in for the product's property system (Velletra.Comm.Prop): property paths and the Maybe value wrapper.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.Path;

namespace Velletra.Comm.Prop
{
    // A path in the property tree: absolute "/a/b" (from the root) or relative "a/b", "../x".
    // A link value is its own constant generator.
    public class PropertyId : IGenerator<PropertyId>, IEquatable<PropertyId>
    {
        private readonly string[] segments;

        public PropertyId(string path) : this(path != null && path.StartsWith("/"), PropertyPath.Split(path))
        {
        }

        private PropertyId(bool absolute, IEnumerable<string> parts)
        {
            IsAbsolute = absolute;
            segments = PropertyPath.Normalize(absolute, parts);
        }

        public static readonly PropertyId Empty = new PropertyId("");

        public bool IsAbsolute { get; }

        // Absolute ids start with the root element "".
        public IEnumerable<string> IdStack => IsAbsolute ? segments.Prepend("") : segments;

        internal IReadOnlyList<string> Segments => segments;

        public PropertyId Pop() => new PropertyId(IsAbsolute, segments.Append(".."));

        public PropertyId Push(string childId) => new PropertyId(IsAbsolute, segments.Concat(PropertyPath.Split(childId)));

        public string MainId() => segments.Length > 0 ? segments[^1] : "";

        public PropertyIdPb ToPb() => new PropertyIdPb { Path = ToString() };

        public static string SanitizePropertyPathName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "_";
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
                sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            return sb.ToString();
        }

        PropertyId IGenerator<PropertyId>.Evaluate() => this;

        public bool Equals(PropertyId other) =>
            other != null && other.IsAbsolute == IsAbsolute && other.segments.SequenceEqual(segments);

        public override bool Equals(object obj) => Equals(obj as PropertyId);

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() => (IsAbsolute ? "/" : "") + string.Join("/", segments);
    }

    // A value plus whether it exists: a null source means "no value".
    public class Maybe<T>
    {
        private readonly object source;

        public Maybe(T value, object source)
        {
            Value = value;
            this.source = source;
        }

        public T Value { get; }

        public bool HasValue => source != null;
    }
}

namespace Velletra.Comm.Prop.Path
{
    internal static class PropertyPath
    {
        public static IEnumerable<string> Split(string path) =>
            (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Resolves "." and "..": above the root they vanish, in relative ids leading ".." stay.
        public static string[] Normalize(bool absolute, IEnumerable<string> parts)
        {
            var list = new List<string>();
            foreach (var p in parts)
            {
                if (p == ".")
                    continue;
                if (p == ".." && list.Count > 0 && list[^1] != "..")
                    list.RemoveAt(list.Count - 1);
                else if (p != ".." || !absolute)
                    list.Add(p);
            }
            return list.ToArray();
        }
    }
}
