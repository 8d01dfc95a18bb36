// Stand-in for the product's property system (Velletra.Comm.Prop): typed properties with layered definitions and assignments.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Velletra.Base.Math;
using Velletra.Base.Settings;
using Velletra.Comm.Prop.BoolProp;
using Velletra.Comm.Prop.ColorProp;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.JsonProp;
using Velletra.Comm.Prop.LinkProp;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.TransformProp;
using Velletra.Comm.Prop.VectorProp;

namespace Velletra.Comm.Prop
{
    public interface IProperty
    {
        string Identifier { get; }
        PropertyId AbsoluteId { get; }
        // Metadata of the active definition; null while the property is not defined.
        IReadonlySetting<PropertyMetadata> BaseMeta { get; }
    }

    public interface ITypedProperty<T> : IProperty
    {
        IReadonlySetting<Maybe<T>> Current { get; }
        void UpdateValue(string assignmentId, int priority, IGenerator<T> generator);
        void ClearValue(string assignmentId);
        IDisposable Bind(Action<T> onValue);
        IDisposable BindMaybe(Action<Maybe<T>> onValue);
    }

    internal abstract class PropertyBase : IProperty
    {
        protected readonly PropertySetManager Owner;
        protected readonly Setting<PropertyMetadata> Meta = new Setting<PropertyMetadata>(null);

        protected PropertyBase(PropertySetManager owner, string id)
        {
            Owner = owner;
            Identifier = id;
        }

        public string Identifier { get; }
        public PropertyId AbsoluteId => Owner.AbsoluteId.Push(Identifier);
        public IReadonlySetting<PropertyMetadata> BaseMeta => Meta;

        // True while the property is listed in its container's AllProperties.
        internal bool Listed;
    }

    // Value layers: the newest live definition gives the default; assignments (one per id) override
    // it, the highest priority winning and the latest assignment winning a tie.
    internal class Property<T> : PropertyBase, ITypedProperty<T>
    {
        private sealed class Definition
        {
            public T Value;
            public IReadonlySetting<T> Dynamic;
            public PropertyMetadata Meta;
            public IHook Hook;
        }

        private sealed class Assignment
        {
            public int Priority;
            public long Sequence;
            public IGenerator<T> Generator;
        }

        private static long sequence;
        private readonly List<Definition> definitions = new List<Definition>();
        private readonly Dictionary<string, Assignment> assignments = new Dictionary<string, Assignment>();
        private readonly Setting<Maybe<T>> current = new Setting<Maybe<T>>(new Maybe<T>(default, null));

        public Property(PropertySetManager owner, string id) : base(owner, id) { }

        public IReadonlySetting<Maybe<T>> Current => current;

        internal bool IsEmpty => definitions.Count == 0 && assignments.Count == 0;

        internal IDisposable Define(T value, IReadonlySetting<T> dynamic, PropertyMetadata meta)
        {
            var def = new Definition { Value = value, Dynamic = dynamic, Meta = meta };
            if (dynamic != null)
                def.Hook = dynamic.Hook(() => Recompute());
            definitions.Add(def);
            Owner.SetListed(this, true);
            Recompute();
            return new ActionHook(() =>
            {
                def.Hook?.Dispose();
                definitions.Remove(def);
                Recompute();
                if (IsEmpty)
                    Owner.SetListed(this, false);
            });
        }

        public void UpdateValue(string assignmentId, int priority, IGenerator<T> generator)
        {
            assignments[assignmentId ?? ""] = new Assignment { Priority = priority, Sequence = ++sequence, Generator = generator };
            Owner.SetListed(this, true);
            Recompute();
        }

        public void ClearValue(string assignmentId)
        {
            if (!assignments.Remove(assignmentId ?? ""))
                return;
            Recompute();
            if (IsEmpty)
                Owner.SetListed(this, false);
        }

        public IDisposable Bind(Action<T> onValue) => current.Bind(m => onValue(m.Value));

        public IDisposable BindMaybe(Action<Maybe<T>> onValue) => current.Bind(onValue);

        private void Recompute()
        {
            string bestId = null;
            Assignment best = null;
            foreach (var kvp in assignments)
            {
                var a = kvp.Value;
                if (best == null || a.Priority > best.Priority || (a.Priority == best.Priority && a.Sequence > best.Sequence))
                {
                    best = a;
                    bestId = kvp.Key;
                }
            }

            var def = definitions.Count > 0 ? definitions[^1] : null;
            Maybe<T> next;
            if (best != null)
                next = new Maybe<T>(best.Generator != null ? best.Generator.Evaluate() : default, bestId);
            else if (def != null)
                next = new Maybe<T>(def.Dynamic != null ? def.Dynamic.Value : def.Value, def);
            else
                next = new Maybe<T>(default, null);

            if (!ReferenceEquals(Meta.Value, def?.Meta))
                Meta.Value = def?.Meta;
            var cur = current.Value;
            if (cur.HasValue != next.HasValue || !EqualityComparer<T>.Default.Equals(cur.Value, next.Value))
                current.Value = next;
        }
    }

    internal sealed class ScalarProperty : Property<double>, IScalarProperty
    {
        public ScalarProperty(PropertySetManager o, string id) : base(o, id) { }
    }

    internal sealed class StringProperty : Property<string>, IStringProperty
    {
        public StringProperty(PropertySetManager o, string id) : base(o, id) { }

        // Calls back with the parsed value whenever it parses and differs from the last one.
        public IDisposable BindEnum<TEnum>(Action<TEnum> onValue) where TEnum : struct, Enum
        {
            TEnum? last = null;
            return Current.Bind(m =>
            {
                if (Enum.TryParse(m.Value, true, out TEnum e) && !Equals(last, e))
                {
                    last = e;
                    onValue(e);
                }
            });
        }
    }

    internal sealed class LinkProperty : Property<PropertyId>, ILinkProperty
    {
        public LinkProperty(PropertySetManager o, string id) : base(o, id) { }
    }

    internal sealed class BooleanProperty : Property<bool>, IBooleanProperty
    {
        public BooleanProperty(PropertySetManager o, string id) : base(o, id) { }
    }

    internal sealed class VectorProperty : Property<Float4>, IVectorProperty
    {
        public VectorProperty(PropertySetManager o, string id) : base(o, id) { }
    }

    internal sealed class ColorProperty : Property<Color4F>, IColorProperty
    {
        public ColorProperty(PropertySetManager o, string id) : base(o, id) { }
    }

    internal sealed class TransformProperty : Property<TransformComplete>, ITransformProperty
    {
        public TransformProperty(PropertySetManager o, string id) : base(o, id) { }
    }

    internal sealed class JsonProperty : Property<JsonObject>, IJsonProperty
    {
        public JsonProperty(PropertySetManager o, string id) : base(o, id) { }
    }
}

namespace Velletra.Comm.Prop.ScalarProp
{
    public interface IScalarProperty : ITypedProperty<double> { }
}

namespace Velletra.Comm.Prop.StringProp
{
    public interface IStringProperty : ITypedProperty<string>
    {
        IDisposable BindEnum<TEnum>(Action<TEnum> onValue) where TEnum : struct, Enum;
    }
}

namespace Velletra.Comm.Prop.LinkProp
{
    public interface ILinkProperty : ITypedProperty<PropertyId> { }
}

namespace Velletra.Comm.Prop.BoolProp
{
    public interface IBooleanProperty : ITypedProperty<bool> { }
}

namespace Velletra.Comm.Prop.VectorProp
{
    public interface IVectorProperty : ITypedProperty<Float4> { }
}

namespace Velletra.Comm.Prop.ColorProp
{
    public interface IColorProperty : ITypedProperty<Color4F> { }
}

namespace Velletra.Comm.Prop.TransformProp
{
    public interface ITransformProperty : ITypedProperty<TransformComplete> { }
}

namespace Velletra.Comm.Prop.JsonProp
{
    public interface IJsonProperty : ITypedProperty<JsonObject> { }
}
