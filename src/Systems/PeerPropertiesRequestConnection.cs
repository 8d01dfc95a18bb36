/*
 * Mirrors another peer's live property tree into a local PropertySetManager over a session link.
 * Each public request sends a continuous RequestLivePropertyInfo to one peer. Its id is a random
 * per-instance prefix plus the caller's subid, and the call then awaits a TaskCompletionSource
 * that CommOnPeerRequestEvent completes once the first matching reply has been applied.
 * ApplyResponse caches the reply's metadata by id, and RecursiveSyncProperties walks the reply
 * tree, defining properties from that metadata and writing values under options.assignId and
 * options.assignPriority. Later replies for the same id keep updating the tree after the waiter is
 * gone. Release closes one subscription, and Dispose cancels pending waits, releases every open
 * subscription, clears the values written under assignId and unhooks the event handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velletra.Base.Collections;
using Velletra.Base.Core;
using Velletra.Base.Math;
using Velletra.Base.Settings;
using Velletra.Comm.Comm.Converter;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.BoolProp;
using Velletra.Comm.Prop.ColorProp;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.JsonProp;
using Velletra.Comm.Prop.LinkProp;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.TransformProp;
using Velletra.Comm.Prop.VectorProp;
using Velletra.RtcCommon;

namespace Velletra.LiveRoomSystem.Systems;

/// <summary>
/// One instance serves one remote peer, named by connectionId; replies from any other sender are
/// dropped before anything is applied.
/// </summary>
public class PeerPropertiesRequestConnection : IDisposable
{
    private readonly ISessionCommunication comm;
    private readonly PropertySetManager propertiesRoot;
    
    private readonly string connectionId;
    public string ConnectionId => connectionId;

    /// <summary>
    /// Subids whose continuous subscription is still open at the peer; Release checks it, so only
    /// open subscriptions get a release message, and Dispose uses it to release all of them.
    /// </summary>
    private readonly Set<string> activeSubids = new();

    /// <summary>
    /// At most one pending waiter per subid. An entry is removed once its first reply is handled,
    /// so later continuous replies for that id only update the tree and complete nothing.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<bool>> requestAwaiters = [];

    /// <summary>
    /// Metadata keyed by MetaId, kept across replies and never cleared here, so a property in a
    /// later reply can name metadata that arrived in an earlier one.
    /// </summary>
    private readonly NotifyDictionary<string, PropertyMetadata> cachedMetadatas = new();
    private readonly PeerPropertiesOptions options;
    private readonly string requestIdPrefix;

    public PeerPropertiesRequestConnection(ISessionCommunication comm, PropertySetManager propertiesRoot, string connectionId, PeerPropertiesOptions options)
    {
        this.comm = comm;
        this.propertiesRoot = propertiesRoot;
        this.connectionId = connectionId;
        this.options = options;

        // Enumerable.Concat throws on a null sequence, so a null ignore list is replaced by an
        // empty array before any request builds its ExcludeNodes.
        if (this.options.extraIgnorePaths == null) this.options.extraIgnorePaths = Array.Empty<string>();
        
        // Hooked before any request can be sent, so no reply is missed; Dispose unhooks it as its
        // last step.
        comm.PeerRequestEvent += CommOnPeerRequestEvent;
        // Five random characters keep this instance's request ids apart from those of other
        // instances talking to the same peer over the same link.
        requestIdPrefix = Velletra.Base.Math.Rand.RandomString(5);
    }

    /// <summary>
    /// Subscribes to the tree below the root, minus /users and the configured ignore paths, with
    /// every property field. The task ends when the first reply for this subid has been applied, is
    /// canceled if the same subid is requested again first or the object is disposed, and faults if
    /// applying the reply throws.
    /// </summary>
    public async Task RequestAll(string subid)
    {
        // Every request for a subid uses the same id, prefix plus subid, so a new request
        // supersedes the old one; the earlier caller's await then throws TaskCanceledException.
        if (requestAwaiters.TryGetValue(subid, out var awaiter)) awaiter.SetCanceled();

        var completion = requestAwaiters[subid] = new TaskCompletionSource<bool>();

        // Marks the subid as open so Release and Dispose will later send a release for it.
        activeSubids.Insert(subid);
        comm.SendPeerMessage(new UserToUserMessage
        {
            V1 = new UserToUserMessage.Types.V1
            {
                RequestLivePropertyInfo =
                    new RequestLivePropertyInfo()
                    {
                        V1 = new RequestLivePropertyInfo.Types.V1()
                        {
                            RequestId = requestIdPrefix + subid,
                            ContinuousMode = true,
                            ExcludeNodes =
                                { new[] { "/users" }.Concat(options.extraIgnorePaths) }, // ignore users and anything else they wish to ignore
                            IncludeNodes = { "/*" }, //request the root path node at least

                            IncludeProperties = { "*" } //by default request all properties
                        }
                    }
            }
        }, connectionId);
        await completion.Task;
    }

    /// <summary>
    /// Same flow as RequestAll, but the include list holds only propertypath, so the peer is asked
    /// for that node instead of the root.
    /// </summary>
    public async Task RequestPath(string subid, string propertypath)
    {
        if (requestAwaiters.TryGetValue(subid, out var awaiter)) awaiter.SetCanceled();

        var completion = requestAwaiters[subid] = new TaskCompletionSource<bool>();

        activeSubids.Insert(subid);
        comm.SendPeerMessage(new UserToUserMessage
        {
            V1 = new UserToUserMessage.Types.V1
            {
                RequestLivePropertyInfo =
                    new RequestLivePropertyInfo()
                    {
                        V1 = new RequestLivePropertyInfo.Types.V1()
                        {
                            RequestId = requestIdPrefix + subid,
                            ContinuousMode = true,
                            ExcludeNodes =
                                { new[] { "/users" }.Concat(options.extraIgnorePaths) }, // ignore users and anything else they wish to ignore
                            
                            IncludeNodes = { propertypath }, //request the given path node

                            IncludeProperties = { "*" } //by default request all properties
                        }
                    }
            }
        }, connectionId);
        await completion.Task;
    }

    /// <summary>
    /// Same flow and nodes as RequestAll, but each property carries only the four listed
    /// descriptive fields.
    /// </summary>
    public async Task RequestTreeAndTypes(string subid)
    {
        if (requestAwaiters.TryGetValue(subid, out var awaiter)) awaiter.SetCanceled();

        var completion = requestAwaiters[subid] = new TaskCompletionSource<bool>();

        activeSubids.Insert(subid);
        comm.SendPeerMessage(new UserToUserMessage
        {
            V1 = new UserToUserMessage.Types.V1
            {
                RequestLivePropertyInfo =
                    new RequestLivePropertyInfo()
                    {
                        V1 = new RequestLivePropertyInfo.Types.V1()
                        {
                            RequestId = requestIdPrefix + subid,
                            ContinuousMode = true,
                            ExcludeNodes =
                                { new[] { "/users" }.Concat(options.extraIgnorePaths) }, // ignore users and anything else they wish to ignore

                            IncludeNodes = { "/*" }, //request the root path node at least

                            //only request specific information about each property
                            IncludeProperties =
                            {
                                "name",
                                "type",
                                "objecttype",
                                "parttype"
                            }
                        }
                    }
            }
        }, connectionId);
        await completion.Task;
    }

    /// <summary>
    /// Replaces the peer's subscription under the same request id with one that excludes every
    /// node. An unknown or already released subid returns early, so a second call sends nothing.
    /// Any pending waiter for the subid is left in requestAwaiters.
    /// </summary>
    public void Release(string subid)
    {
        if (!activeSubids.Contains(subid)) return;

        activeSubids.Remove(subid);
        comm.SendPeerMessage(new UserToUserMessage
        {
            V1 = new UserToUserMessage.Types.V1
            {
                RequestLivePropertyInfo =
                    new RequestLivePropertyInfo()
                    {
                        V1 = new RequestLivePropertyInfo.Types.V1()
                        {
                            RequestId = requestIdPrefix + subid,
                            ContinuousMode = true,
                            ExcludeNodes =
                                { "*" } //exclude everything
                        }
                    }
            }
        }, connectionId);
    }

    /// <summary>
    /// Receives every peer message on the link; only ResponseLivePropertyInfo messages sent by this
    /// connection's peer go further.
    /// </summary>
    private void CommOnPeerRequestEvent(string fromId, UserToUserMessage msg)
    {
        if (msg.V1?.MessageCase != UserToUserMessage.Types.V1.MessageOneofCase.ResponseLivePropertyInfo) return;
        if (fromId != connectionId) return;

        var response = msg.V1.ResponseLivePropertyInfo.V1;
        // A reply without V1 (the peer's first reply to a release) is empty: nothing to apply or complete.
        if (response == null) return;
        // Strips the per-instance prefix to get back the subid. For example, prefix "k3Zq9" and
        // subid "main" are sent as "k3Zq9main" and read back as "main". A reply whose id lacks this
        // instance's prefix answers another instance and is ignored.
        if (!response.RequestId.StartsWith(requestIdPrefix, StringComparison.Ordinal)) return;
        var requestId = response.RequestId.Substring(requestIdPrefix.Length);

        // The reply is applied before its waiter is completed, so a caller resuming after its
        // await already sees the updated tree.
        try
        {
            ApplyResponse(response);
        }
        catch (Exception e)
        {
            DebugOutput.Warning($"Failure while processing peer received property infos: {e}");
            // On failure the waiter is faulted and removed here; the removal keeps the finally
            // block from calling SetResult on a source that is already completed, which would
            // throw.
            if (requestAwaiters.TryGetValue(requestId, out var awaiter))
            {
                awaiter.SetException(e);
                requestAwaiters.Remove(requestId);
            }
        }
        finally
        {
            // Runs after success and after failure; after a failure the entry is already gone, so
            // only a successfully applied reply completes its waiter with true.
            if (requestAwaiters.TryGetValue(requestId, out var awaiter))
            {
                awaiter.SetResult(true);
                requestAwaiters.Remove(requestId);
            }
        }
    }

    /// <summary>
    /// All metadata in the reply is cached before the tree is walked, so properties in this reply
    /// can use metadata delivered with them. The tree walk runs only inside the Metas check.
    /// </summary>
    private void ApplyResponse(ResponseLivePropertyInfo.Types.V1 rsp)
    {
        if (rsp?.Metas != null) //apply potentially updated metadata
        {
            foreach (var meta in rsp.Metas)
            {
                // Each metadata kind is converted with FromPb into its typed metadata. An unknown
                // kind throws out of ApplyResponse, leaving entries before it cached and the tree
                // unsynced; the event handler then faults the waiter.
                switch (meta.MetaTypeCase)
                {
                    case PropertyMetaById.MetaTypeOneofCase.Scalar:
                        cachedMetadatas.Add(meta.MetaId, meta.Scalar.FromPb());
                        break;

                    case PropertyMetaById.MetaTypeOneofCase.String:
                        cachedMetadatas.Add(meta.MetaId, meta.String.FromPb());
                        break;

                    case PropertyMetaById.MetaTypeOneofCase.Link:
                        cachedMetadatas.Add(meta.MetaId, meta.Link.FromPb());
                        break;

                    case PropertyMetaById.MetaTypeOneofCase.Boolean:
                        cachedMetadatas.Add(meta.MetaId, meta.Boolean.FromPb());
                        break;

                    case PropertyMetaById.MetaTypeOneofCase.Vector:
                        cachedMetadatas.Add(meta.MetaId, meta.Vector.FromPb());
                        break;

                    case PropertyMetaById.MetaTypeOneofCase.Color:
                        cachedMetadatas.Add(meta.MetaId, meta.Color.FromPb());
                        break;

                    case PropertyMetaById.MetaTypeOneofCase.Transform:
                        cachedMetadatas.Add(meta.MetaId, meta.Transform.FromPb());
                        break;

                    case PropertyMetaById.MetaTypeOneofCase.Json:
                        cachedMetadatas.Add(meta.MetaId, meta.Json.FromPb());
                        break;

                    default:
                        throw new ApplicationException(
                            $"Unknown property metadata type at PeerPropertiesRequestConnection::ApplyResponse: {meta.MetaTypeCase}");
                }
            }

            RecursiveSyncProperties(propertiesRoot, rsp.Root);
        }
    }

    /// <summary>
    /// Walks the reply tree and the local tree in step, node being the local container matching
    /// info. Each property is first defined from cached metadata and then given its value, each
    /// step in its own try, so one failing property does not stop the rest or the children.
    /// </summary>
    private void RecursiveSyncProperties(PropertySetManager node, PropertyInfoNode info)
    {
        // These checks also end a branch when the child container looked up below comes back null.
        if (info == null) return;
        if (node == null) return;

        if (info.Properties != null)
        {
            foreach (var prop in info.Properties)
            {
                try
                {
                    // A property without a MetaId, or whose MetaId is not cached, is not defined
                    // here; only its value step runs.
                    if (prop.HasMetaId && cachedMetadatas.TryGetValue(prop.MetaId, out var meta))
                    {
                        switch (meta)
                        {
                            case ScalarPropertyMetadata scalarmeta:
                                // Each define uses a type-specific placeholder: 0, null, an empty
                                // link, false, the origin, black, a new transform or an empty JSON
                                // object. The real value, if the reply carries one, comes from the
                                // generator step below.
                                node.DefineScalarProperty(prop.Id, 0, scalarmeta);
                                break;

                            case StringPropertyMetadata stringmeta:
                                node.DefineStringProperty(prop.Id, null, stringmeta);
                                break;

                            case LinkPropertyMetadata linkmeta:
                                node.DefineLinkProperty(prop.Id, PropertyId.Empty, linkmeta);
                                break;

                            case BooleanPropertyMetadata boolmeta:
                                node.DefineBooleanProperty(prop.Id, false, boolmeta);
                                break;

                            case VectorPropertyMetadata vectormeta:
                                node.DefineVectorProperty(prop.Id, Float4.Origin, vectormeta);
                                break;

                            case ColorPropertyMetadata colormeta:
                                node.DefineColorProperty(prop.Id, Color4F.Black, colormeta);
                                break;

                            case TransformPropertyMetadata tfmeta:
                                node.DefineTransformProperty(prop.Id, new TransformComplete(), tfmeta);
                                break;

                            case JsonPropertyMetadata jsonmeta:
                                node.DefineJsonProperty(prop.Id, new System.Text.Json.Nodes.JsonObject(), jsonmeta);
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                try
                {
                    // A property with no value keeps only its definition; continue is legal inside
                    // the try and moves to the next property.
                    if (prop.Value == null) continue;
                    // The generator's element type picks which typed getter receives it;
                    // generators of any other type are skipped without error.
                    var gen = prop.Value.ToGenerator();

                    switch (gen)
                    {
                        case IGenerator<double> dgen:
                            // Values are written under options.assignId at options.assignPriority;
                            // ReleasePropertyAssignments clears that same assign id on dispose.
                            node.GetScalarProperty(prop.Id)
                                .UpdateValue(options.assignId, options.assignPriority, dgen);
                            break;
                        case IGenerator<string> sgen:
                            node.GetStringProperty(prop.Id)
                                .UpdateValue(options.assignId, options.assignPriority, sgen);
                            break;
                        case IGenerator<PropertyId> lgen:
                            node.GetLinkProperty(prop.Id)
                                .UpdateValue(options.assignId, options.assignPriority, lgen);
                            break;
                        case IGenerator<bool> bgen:
                            node.GetBooleanProperty(prop.Id)
                                .UpdateValue(options.assignId, options.assignPriority, bgen);
                            break;
                        case IGenerator<Float4> vgen:
                            node.GetVectorProperty(prop.Id)
                                .UpdateValue(options.assignId, options.assignPriority, vgen);
                            break;
                        case IGenerator<Color4F> cgen:
                            node.GetColorProperty(prop.Id)
                                .UpdateValue(options.assignId, options.assignPriority, cgen);
                            break;
                        case IGenerator<TransformComplete> tgen:
                            node.GetTransformProperty(prop.Id)
                                .UpdateValue(options.assignId, options.assignPriority, tgen);
                            break;
                        case IGenerator<System.Text.Json.Nodes.JsonObject> jgen:
                            node.GetJsonProperty(prop.Id)
                                .UpdateValue(options.assignId, options.assignPriority, jgen);
                            break;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        if (info.Children != null)
        {
            foreach (var child in info.Children)
            {
                // Each child reply node is synced into the local container with the same id,
                // descending one level per call.
                var childSet = node.GetContainer(child.Id);
                RecursiveSyncProperties(childSet, child);
            }
        }
    }

    /// <summary>
    /// Waiters are canceled first so awaiting callers end, then open subscriptions are released at
    /// the peer, then this instance's values are cleared from the tree, and only then is the reply
    /// handler removed.
    /// </summary>
    public void Dispose()
    {
        foreach (var kvp in requestAwaiters)
            kvp.Value.SetCanceled();
        requestAwaiters.Clear();

        // ToList takes a copy because Release removes each subid from activeSubids while this loop
        // runs.
        foreach (var e in activeSubids.ToList()) Release(e);

        ReleasePropertyAssignments(propertiesRoot);
        
        comm.PeerRequestEvent -= CommOnPeerRequestEvent;
    }

    /// <summary>
    /// Clears the value assigned under options.assignId in every property of node and, recursively,
    /// of all its child containers. Property kinds outside the eight listed are skipped.
    /// </summary>
    private void ReleasePropertyAssignments(PropertySetManager node)
    {
        foreach (var kvp in node.AllProperties)
            switch (kvp.Value)
            {
                case IScalarProperty scalar:
                    scalar.ClearValue(options.assignId);
                    break;
                case IStringProperty text:
                    text.ClearValue(options.assignId);
                    break;
                case ILinkProperty link:
                    link.ClearValue(options.assignId);
                    break;
                case IBooleanProperty boolean:
                    boolean.ClearValue(options.assignId);
                    break;
                case IVectorProperty vector:
                    vector.ClearValue(options.assignId);
                    break;
                case IColorProperty color:
                    color.ClearValue(options.assignId);
                    break;
                case ITransformProperty transform:
                    transform.ClearValue(options.assignId);
                    break;
                case IJsonProperty json:
                    json.ClearValue(options.assignId);
                    break;
            }

        foreach (var kvp in node.AllChildren)
            ReleasePropertyAssignments(kvp.Value);
    }
}
