// Stand-in for the product's property system (Velletra.Comm.Prop): container contexts, bound components, journal interop types.
using Velletra.Base.Settings;
using Velletra.Comm.Prop;

namespace Velletra.Comm.Prop
{
    // Owns the definitions and contexts it registers and releases them on Dispose.
    public abstract class APropertyBoundComponent : ADisposedElement
    {
    }
}

namespace Velletra.Comm.Prop.ContainerContext
{
    // Marker attached to a container with AddContext.
    public interface IPropertyContainerContext
    {
    }

    public interface IBaseAssetPropertyContext : IPropertyContainerContext
    {
    }

    public class RootObjectPropertyContainerContext : IPropertyContainerContext
    {
        public RootObjectPropertyContainerContext(PropertyId rootObjectId) { }
    }

    public class RoomPropertyContainerContext : IPropertyContainerContext
    {
    }

    public class HoloPartPropertyContainerContext : IPropertyContainerContext
    {
        public HoloPartPropertyContainerContext(PropertyId partId, string partType) { }
    }

    // Live map (absolute id -> container) of the containers in root's tree that carry a TContext.
    // It stays alive through its handler on the tree's root.
    public class PropertyContextsLookup<TContext> where TContext : IPropertyContainerContext
    {
        public PropertyContextsLookup(PropertySetManager root)
        {
            root.Root.ContextsChanged += Update;
            Scan(root);
        }

        public NotifyDictionary<string, PropertySetManager> AllContextContainers { get; } = new NotifyDictionary<string, PropertySetManager>();

        private void Scan(PropertySetManager node)
        {
            Update(node);
            foreach (var child in node.AllChildren)
                Scan(child.Value);
        }

        private void Update(PropertySetManager node)
        {
            var key = node.AbsoluteId.ToString();
            var has = false;
            foreach (var c in node.Contexts)
                has |= c is TContext;
            var listed = AllContextContainers.TryGetValue(key, out _);
            if (has && !listed)
                AllContextContainers.Add(key, node);
            else if (!has && listed)
                AllContextContainers.Remove(key);
        }
    }
}

namespace Velletra.Comm.Prop.JournalInterop
{
    // A reference to a property in a journal operation.
    public class PropertyRef
    {
    }
}
