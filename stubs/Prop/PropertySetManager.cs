// Stand-in for the product's property system (Velletra.Comm.Prop): the property tree of containers.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Velletra.Base.Math;
using Velletra.Base.Settings;
using Velletra.Comm.Prop.BoolProp;
using Velletra.Comm.Prop.ColorProp;
using Velletra.Comm.Prop.ContainerContext;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.JsonProp;
using Velletra.Comm.Prop.LinkProp;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.TransformProp;
using Velletra.Comm.Prop.VectorProp;

namespace Velletra.Comm.Prop
{
    // One container of the property tree: typed properties, child containers and contexts.
    // Everything is synchronous: events fire on the thread that makes the change.
    public class PropertySetManager
    {
        private readonly PropertySetManager parent;
        private readonly Dictionary<string, PropertyBase> properties = new Dictionary<string, PropertyBase>();
        private readonly NotifyDictionary<string, IProperty> listedProperties = new NotifyDictionary<string, IProperty>();
        private readonly NotifyDictionary<string, PropertySetManager> children = new NotifyDictionary<string, PropertySetManager>();
        private readonly List<IPropertyContainerContext> contexts = new List<IPropertyContainerContext>();

        private PropertySetManager(PropertySetManager parent, string id)
        {
            this.parent = parent;
            Root = parent?.Root ?? this;
            AbsoluteId = parent == null ? new PropertyId("/") : parent.AbsoluteId.Push(id);
        }

        public static PropertySetManager CreateRoot(GeneratorFactorySet generatorFactories) =>
            new PropertySetManager(null, "");

        internal PropertySetManager Root { get; }
        internal IReadOnlyList<IPropertyContainerContext> Contexts => contexts;

        // Raised on the root when any container's contexts change.
        internal event Action<PropertySetManager> ContextsChanged;

        public PropertyId AbsoluteId { get; }

        // Properties that are defined or have been assigned, keyed by local id.
        public IReadonlyNotifyDictionary<string, IProperty> AllProperties => listedProperties;

        public IReadonlyNotifyDictionary<string, PropertySetManager> AllChildren => children;

        // The named child, created when missing; a name with '/' is resolved as a relative id.
        public PropertySetManager GetContainer(string childId)
        {
            if (string.IsNullOrEmpty(childId))
                return null;
            if (childId.Contains('/') || childId == "..")
                return SearchForContainer(new PropertyId(childId));
            if (!children.TryGetValue(childId, out var child))
            {
                child = new PropertySetManager(this, childId);
                children.Add(childId, child);
            }
            return child;
        }

        // Resolves an absolute id from the root or a relative one from here, creating containers;
        // null when ".." leaves the tree.
        public PropertySetManager SearchForContainer(PropertyId id)
        {
            var node = id.IsAbsolute ? Root : this;
            foreach (var seg in id.Segments)
            {
                node = seg == ".." ? node.parent : node.GetContainer(seg);
                if (node == null)
                    return null;
            }
            return node;
        }

        public ITransformProperty SearchForTransformProperty(PropertyId id) => SearchForContainer(id.Pop())?.GetTransformProperty(id.MainId());

        public IStringProperty SearchForStringProperty(PropertyId id) => SearchForContainer(id.Pop())?.GetStringProperty(id.MainId());

        // Current value of the string property, null when it has none.
        public string GetString(string propertyId) =>
            properties.TryGetValue(propertyId, out var p) && p is StringProperty sp ? sp.Current.Value.Value : null;

        public IDisposable AddContext(IPropertyContainerContext context)
        {
            contexts.Add(context);
            Root.ContextsChanged?.Invoke(this);
            return new ActionHook(() =>
            {
                contexts.Remove(context);
                Root.ContextsChanged?.Invoke(this);
            });
        }

        public IDisposable DefineScalarProperty(string id, double defaultValue, ScalarPropertyMetadata meta) =>
            Get(id, (o, i) => new ScalarProperty(o, i)).Define(defaultValue, null, meta);

        public IDisposable DefineStringProperty(string id, string defaultValue, StringPropertyMetadata meta) =>
            Get(id, (o, i) => new StringProperty(o, i)).Define(defaultValue, null, meta);

        // The default follows the setting while this definition lives.
        public IDisposable DefineStringPropertyDynamic(string id, IReadonlySetting<string> value, StringPropertyMetadata meta) =>
            Get(id, (o, i) => new StringProperty(o, i)).Define(null, value, meta);

        public IDisposable DefineBooleanProperty(string id, bool defaultValue, BooleanPropertyMetadata meta) =>
            Get(id, (o, i) => new BooleanProperty(o, i)).Define(defaultValue, null, meta);

        public IDisposable DefineColorProperty(string id, Color4F defaultValue, ColorPropertyMetadata meta) =>
            Get(id, (o, i) => new ColorProperty(o, i)).Define(defaultValue, null, meta);

        public IDisposable DefineLinkProperty(string id, PropertyId defaultValue, LinkPropertyMetadata meta) =>
            Get(id, (o, i) => new LinkProperty(o, i)).Define(defaultValue, null, meta);

        public IDisposable DefineVectorProperty(string id, Float4 defaultValue, VectorPropertyMetadata meta) =>
            Get(id, (o, i) => new VectorProperty(o, i)).Define(defaultValue, null, meta);

        public IDisposable DefineTransformProperty(string id, TransformComplete defaultValue, TransformPropertyMetadata meta) =>
            Get(id, (o, i) => new TransformProperty(o, i)).Define(defaultValue, null, meta);

        public IDisposable DefineJsonProperty(string id, JsonObject defaultValue, JsonPropertyMetadata meta) =>
            Get(id, (o, i) => new JsonProperty(o, i)).Define(defaultValue, null, meta);

        public IScalarProperty GetScalarProperty(string id) => Get(id, (o, i) => new ScalarProperty(o, i));
        public IStringProperty GetStringProperty(string id) => Get(id, (o, i) => new StringProperty(o, i));
        public ILinkProperty GetLinkProperty(string id) => Get(id, (o, i) => new LinkProperty(o, i));
        public IBooleanProperty GetBooleanProperty(string id) => Get(id, (o, i) => new BooleanProperty(o, i));
        public IVectorProperty GetVectorProperty(string id) => Get(id, (o, i) => new VectorProperty(o, i));
        public IColorProperty GetColorProperty(string id) => Get(id, (o, i) => new ColorProperty(o, i));
        public ITransformProperty GetTransformProperty(string id) => Get(id, (o, i) => new TransformProperty(o, i));
        public IJsonProperty GetJsonProperty(string id) => Get(id, (o, i) => new JsonProperty(o, i));

        // The property object lives on even when unlisted, so handles and assignments made before
        // a definition keep working. A property of another kind is replaced only while unlisted.
        private TP Get<TP>(string id, Func<PropertySetManager, string, TP> make) where TP : PropertyBase
        {
            if (properties.TryGetValue(id, out var existing))
            {
                if (existing is TP typed)
                    return typed;
                if (existing.Listed)
                    throw new InvalidOperationException($"Property {AbsoluteId.Push(id)} is not a {typeof(TP).Name}");
            }
            var created = make(this, id);
            properties[id] = created;
            return created;
        }

        internal void SetListed(PropertyBase property, bool listed)
        {
            if (property.Listed == listed)
                return;
            property.Listed = listed;
            if (listed)
                listedProperties.Add(property.Identifier, property);
            else
                listedProperties.Remove(property.Identifier);
        }
    }
}
