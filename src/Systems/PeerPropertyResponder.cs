/*
 * Mirrors a tree of PropertySetManager containers into a ResponseLivePropertyInfo message for one
 * peer request. UpdateRequest parses the inclusion patterns and drops earlier watchers and the
 * partly built tree. It then walks each matched container through DoUpdateNode, which copies
 * filtered properties via DoUpdateProperty and recurses into children. Nodes and property entries
 * are found or created by absolute id, and each distinct metadata gets a random id that is emitted
 * in Metas. In watch mode, bindings and hooks keep writing changes into whichever response is
 * being built, and PollForUpdate hands that response out and starts a fresh one.
 */
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.BoolProp;
using Velletra.Comm.Prop.ColorProp;
using Velletra.Comm.Prop.JsonProp;
using Velletra.Comm.Prop.LinkProp;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.TransformProp;
using Velletra.Comm.Prop.VectorProp;
using Velletra.Base.Math;
using Velletra.Base.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Velletra.Comm.Comm;
using Velletra.Base.Collections;

namespace Velletra.LiveRoomSystem.Systems
{
	public class PeerPropertyResponder : ADisposedElement
	{
		public string ResponderId { get; private set; }

		PropertySetManager root;
		/// <summary>
		/// Collects every binding and hook made in watch mode so UpdateRequest can dispose them
		/// together.
		/// </summary>
		MultiDisposalHelper watcherDisposal = new MultiDisposalHelper();
		readonly IScheduler scheduler;

		/// <summary>
		/// Caches the generated id per metadata object and is never cleared, so a metadata's
		/// PropertyMetaById is added only to the response being built when that metadata was first
		/// seen.
		/// </summary>
		Dictionary<PropertyMetadata, string> metadataIdMap = new Dictionary<PropertyMetadata, string>();
		/// <summary>
		/// Parsed inclusions: a container id plus whether to recurse into its children.
		/// </summary>
		List<(PropertyId, bool)> liveInclusions;
		List<string> liveExclusions;
		List<string> liveIncludeProperties;
		Set<string> liveExcludeNodeTypes;
		bool liveIncludeAllProperties;
		bool liveMode;

		/// <summary>
		/// The message being filled; hooks and watcher callbacks write into whatever instance is
		/// held here when they run.
		/// </summary>
		ResponseLivePropertyInfo.Types.V1 constructingResponse;

		public PeerPropertyResponder(PropertySetManager propertiesRoot, IScheduler scheduler, string responderId)
		{
			ResponderId = responderId;
			root = propertiesRoot;
			this.scheduler = scheduler;
			// RequestId carries the responder id, so every response, including those started by
			// PollForUpdate, is tagged the same way.
			constructingResponse = new ResponseLivePropertyInfo.Types.V1() { RequestId = responderId };
		}

		public void UpdateRequest(List<string> inclusions, List<string> exclusions, List<string> includeProperties, List<string> excludeNodeTypes, bool beginWatch)
		{
			// Each pattern becomes an (id, recurse) pair; see InterpretInclusion.
			liveInclusions = inclusions.Select(InterpretInclusion).ToList();
			liveExclusions = exclusions;
			liveExcludeNodeTypes = new Set<string>(excludeNodeTypes);
			// A "*" entry turns off the name filter, and liveIncludeProperties keeps its previous
			// value, which goes unread while the flag is set.
			if (includeProperties.Contains("*"))
			{
				liveIncludeAllProperties = true;
			}
			else
			{
				liveIncludeAllProperties = false;
				liveIncludeProperties = includeProperties;
			}

			liveMode = beginWatch;
			// Disposing first stops hooks from the previous request writing into the new tree.
			watcherDisposal.Dispose();
			watcherDisposal = new MultiDisposalHelper();

			// Dropping Root throws away the tree built for the earlier request, so the next
			// PollForUpdate reports only what this request yields.
			if (constructingResponse != null)
				constructingResponse.Root = null;
			
			foreach (var inc in liveInclusions)
			{
				// Inclusions that match no container are skipped without error.
				var targetProperties = root.SearchForContainer(inc.Item1);
				if (targetProperties != null)
				{
					var node = FindOrBuildYieldPropertyNode(targetProperties.AbsoluteId);
					DoUpdateNode(node, targetProperties, inc.Item2);
				}
			}
		}

		(PropertyId, bool) InterpretInclusion(string inclusion)
		{
			if (inclusion.EndsWith("/*"))
				return (new PropertyId(inclusion.Substring(0, inclusion.Length - 2)), true);
			if (inclusion.EndsWith("*"))
				return (new PropertyId(inclusion.Substring(0, inclusion.Length - 1)), true);
			return (new PropertyId(inclusion), false);

		}

		void DoUpdateNode(PropertyInfoNode outnode, PropertySetManager psm, bool recurse)
		{
			// Properties are copied only when "*" was requested or at least one name fragment was
			// given; an empty list copies none but still allows recursion into children.
			if (liveIncludeAllProperties || liveIncludeProperties.Count > 0)
			{
				if (liveMode)
				{
					// In watch mode, BindAll reports properties through the first callback, and
					// each report is deferred on the scheduler by 0.2; the second callback is a
					// no-op.
					watcherDisposal.Also(psm.AllProperties.BindAll((id, property) => {
						// A callback still queued when a newer request replaced the watchers does nothing.
						var owner = watcherDisposal;
						scheduler.InsertTask(0.2, () =>
						{
							if (owner != watcherDisposal) return;
							try
							{
								// A property passes when its id contains any requested fragment as
								// a substring, so the fragment "pos" matches "position".
								if (liveIncludeAllProperties || liveIncludeProperties.Any(includesthis => id.Contains(includesthis)))
								{
									// The node is looked up again by the container's absolute id
									// instead of using outnode, so the write lands in the response
									// under construction when the task runs.
									DoUpdateProperty(FindOrBuildYieldPropertyNode(psm.AbsoluteId), property);
								}
							}
							catch (Exception e)
							{
								DebugOutput.Warning($"Failure while updating a watched property for a peer reply: {e}");
							}
						}, "DoUpdateNode");
					}, (_, __) => { }));
				}
				else
				{
					foreach (var kvp in psm.AllProperties)
					{
						if (liveIncludeAllProperties || liveIncludeProperties.Any(includesthis => kvp.Key.Contains(includesthis)))
						{
							DoUpdateProperty(outnode, kvp.Value);
						}
					}
				}
			}

			if (recurse)
			{
				if (liveMode)
				{
					// Children are bound the same way; each reported child is filtered and then
					// walked recursively with bindings of its own.
					watcherDisposal.Also(psm.AllChildren.BindAll((id, node) => {
						var owner = watcherDisposal;
						scheduler.InsertTask(0.2, () =>
						{
							if (owner != watcherDisposal) return;
							try
							{
								var childabsid = node.AbsoluteId.ToString();
								// Exclusions are substring matches on the child's absolute id
								// text.
								if (liveExclusions.Any(exc => childabsid.Contains(exc)))
									return;

								if (liveExcludeNodeTypes.Count > 0)
								{
									// Children with no "type" string are never excluded by type.
									string childtype = node.GetString("type");
									if (childtype != null && liveExcludeNodeTypes.Contains(childtype))
										return;
								}

								var child = FindOrBuildYieldPropertyNode(node.AbsoluteId);
								DoUpdateNode(child, node, recurse);
							}
							catch (Exception e)
							{
								DebugOutput.Warning($"Failure while updating a watched node for a peer reply: {e}");
							}
						}, "DoUpdateNode");
					}, (_, __) => { }));
				}
				else
				{
					foreach (var child in psm.AllChildren)
					{
						var childabsid = child.Value.AbsoluteId.ToString();
						if (liveExclusions.Any(exc => childabsid.Contains(exc)))
							continue;

						if (liveExcludeNodeTypes.Count > 0)
						{
							string childtype = child.Value.GetString("type");
							if (childtype != null && liveExcludeNodeTypes.Contains(childtype))
								continue;
						}

						// Outside watch mode, the output child is matched by its key under outnode
						// rather than by absolute id.
						var childnode = outnode.Children.FirstOrDefault(n => n.Id == child.Key);
						if (childnode == null)
						{
							childnode = new PropertyInfoNode() { Id = child.Key };
							outnode.Children.Add(childnode);
						}

						DoUpdateNode(childnode, child.Value, recurse);
					}
				}
			}
		}

		void DoUpdateProperty(PropertyInfoNode outnode, IProperty prop)
		{
			// Reuses an existing entry with the same identifier, so repeated updates overwrite it
			// instead of adding a duplicate.
			var propToCopy = outnode.Properties.FirstOrDefault(pn => pn.Id == prop.Identifier);
			if (propToCopy == null)
			{
				propToCopy = new PropertyInfo() { Id = prop.Identifier };
				outnode.Properties.Add(propToCopy);
			}

			if (prop.BaseMeta.Value != null)
			{
				//Make and map a new Scalar id... it might already exist, and we should still emit it
				propToCopy.MetaId = FindOrAddPropertyDeclMetadata(prop.BaseMeta.Value);
			}

			//give us a chance to hear about that new metadata id next frame, too.
			if (liveMode)
			{
				// A later metadata change rewrites MetaId on the entry in the current response;
				// null metadata is reported as "none".
				watcherDisposal.Also(prop.BaseMeta.Hook(m => {
					var targetInfo = FindOrBuildYieldPropertyInfo(prop.AbsoluteId);
					//Make and map a new Scalar id... it might already exist, and we should still emit it
					if (m != null)
						targetInfo.MetaId = FindOrAddPropertyDeclMetadata(m);
					else
						targetInfo.MetaId = "none";
				}));
			}

			// These checks are separate ifs, so a property implementing several of these
			// interfaces has Value overwritten by each, and the last match in this order wins.
			// Each hook ignores its argument, rereads Current and writes through
			// FindOrBuildYieldPropertyInfo, so the change goes to the response under construction.
			if (prop is IScalarProperty prosc)
			{
				// Scalars are narrowed to float for the message.
				propToCopy.Value = new AnyPropertyValue {
					Scalar = new ScalarPropertyValue() { Constant = (float)prosc.Current.Value.Value }
				};
				if (liveMode)
					watcherDisposal.Also(prosc.Current.Hook(h => { FindOrBuildYieldPropertyInfo(prop.AbsoluteId).Value = 
						new AnyPropertyValue { Scalar = new ScalarPropertyValue { Constant = (float)prosc.Current.Value.Value } } ; }));
			}

			if (prop is IStringProperty prost)
			{
				// A null string is sent as empty.
				propToCopy.Value = new AnyPropertyValue {
					String = new StringPropertyValue() { Constant = prost.Current.Value.Value ?? "" }
				};
				if (liveMode)
					watcherDisposal.Also(prost.Current.Hook(h => { FindOrBuildYieldPropertyInfo(prop.AbsoluteId).Value = 
						new AnyPropertyValue { String = new StringPropertyValue { Constant = prost.Current.Value.Value ?? "" } } ; }));
			}

			if (prop is ILinkProperty prol)
			{
				// A null link is sent as a null Constant.
				propToCopy.Value = new AnyPropertyValue {
					Link = new LinkPropertyValue() { Constant = prol.Current.Value.Value?.ToPb() }
				};
				if (liveMode)
					watcherDisposal.Also(prol.Current.Hook(h => { FindOrBuildYieldPropertyInfo(prop.AbsoluteId).Value = 
						new AnyPropertyValue { Link = new LinkPropertyValue { Constant = prol.Current.Value.Value?.ToPb() } } ; }));
			}

			if (prop is IBooleanProperty prob)
			{
				propToCopy.Value = new AnyPropertyValue {
					Bool = new BooleanPropertyValue() { Constant = prob.Current.Value.Value }
				};
				if (liveMode)
					watcherDisposal.Also(prob.Current.Hook(h => { FindOrBuildYieldPropertyInfo(prop.AbsoluteId).Value = 
						new AnyPropertyValue { Bool = new BooleanPropertyValue { Constant = prob.Current.Value.Value } } ; }));
			}

			if (prop is IVectorProperty prov)
			{
				propToCopy.Value = new AnyPropertyValue {
					Vector = new VectorPropertyValue() { Constant = prov.Current.Value.Value.ToPb() }
				};
				if (liveMode)
					watcherDisposal.Also(prov.Current.Hook(vv => { FindOrBuildYieldPropertyInfo(prop.AbsoluteId).Value = 
						new AnyPropertyValue { Vector = new VectorPropertyValue { Constant = prov.Current.Value.Value.ToPb() } } ; }));
			}

			if (prop is IColorProperty proc)
			{
				propToCopy.Value = new AnyPropertyValue {
					Color = new ColorPropertyValue() { Constant = proc.Current.Value.Value.ToPb() }
				};
				if (liveMode)
					watcherDisposal.Also(proc.Current.Hook(cc => { FindOrBuildYieldPropertyInfo(prop.AbsoluteId).Value = 
						new AnyPropertyValue { Color = new ColorPropertyValue { Constant = proc.Current.Value.Value.ToPb() } } ; }));
			}

			if (prop is ITransformProperty prot)
			{
				// The transform is wrapped as a constant generator before conversion.
				propToCopy.Value = new AnyPropertyValue {
					Transform = TransformSetGeneratorTranslator.ToPb(TransformSetGeneratorTranslator.ToConstGenerator(prot.Current.Value.Value))
				};
				if (liveMode)
					watcherDisposal.Also(prot.Current.Hook(tt => { FindOrBuildYieldPropertyInfo(prop.AbsoluteId).Value = 
						new AnyPropertyValue { Transform = TransformSetGeneratorTranslator.ToPb(TransformSetGeneratorTranslator.ToConstGenerator(prot.Current.Value.Value)) } ; }));
			}

			if (prop is IJsonProperty proj)
			{
				// Null JSON is sent as "{}".
				propToCopy.Value = new AnyPropertyValue {
					Json = new JsonPropertyValue() { ConstantJson = proj.Current.Value.Value?.ToJsonString() ?? "{}" }
				};
				if (liveMode)
					watcherDisposal.Also(proj.Current.Hook(jj => { FindOrBuildYieldPropertyInfo(prop.AbsoluteId).Value =
						new AnyPropertyValue { Json = new JsonPropertyValue { ConstantJson = proj.Current.Value.Value?.ToJsonString() ?? "{}" } } ; }));
			}
		}

		PropertyInfoNode FindOrBuildYieldPropertyNode(PropertyId pid)
		{
			// Absolute ids are required because the path is rebuilt from the root downward.
			if (!pid.IsAbsolute)
			{
				throw new ArgumentException("PeerPropertyResponder must be provided only absolute propertyids");
			}

			//fortunately, constructingResponse has irrelevant Metas that we arent touching.
			if (constructingResponse.Root == null)
			{
				constructingResponse.Root = new PropertyInfoNode() { Id = "" };
			}
			var curNode = constructingResponse.Root;
			// The first IdStack entry is the root itself and is skipped; a stack of root, "a", "b"
			// walks or creates Root then a then b, reusing children matched by Id.
			foreach (var nodeId in pid.IdStack.Skip(1))
			{
				var childNode = curNode.Children.FirstOrDefault(c => c.Id == nodeId);
				if (childNode != null)
					curNode = childNode;
				else
				{
					var newNode = new PropertyInfoNode() { Id = nodeId };
					curNode.Children.Add(newNode);
					curNode = newNode;
				}
			}
			return curNode;
		}

		PropertyInfo FindOrBuildYieldPropertyInfo(PropertyId pid)
		{
			//and assumes that the only absolute ids this thing gets are its own, never parents.
			if (!pid.IsAbsolute)
			{
				throw new ArgumentException("PeerPropertyResponder must be provided only absolute propertyids");
			}

			// Pop gives the containing node's id and MainId the property's own name, so the node
			// path is built first and the entry is then found or appended in it.
			var props = FindOrBuildYieldPropertyNode(pid.Pop());
			var prop = props.Properties.FirstOrDefault(pn => pn.Id == pid.MainId());
			if (prop == null)
			{
				prop = new PropertyInfo() { Id = pid.MainId() };
				props.Properties.Add(prop);
			}
			return prop;
		}

		//metadata oughta be per node containing propids or whatever, not for each individual propertyinfo
		//that stuff emitted to map meta ids -> metaties should really just be per node-containing-properties
		string FindOrAddPropertyDeclMetadata(PropertyMetadata meta)
		{
			if (metadataIdMap.TryGetValue(meta, out string metaId))
				return metaId;

			//wasnt already present.
			var newMetaId = Velletra.Base.Math.Rand.RandomString(8);
			metadataIdMap.Add(meta, newMetaId);

			var pbMeta = new PropertyMetaById() { MetaId = newMetaId };
			// Each metadata type that matches fills its own field on the PropertyMetaById.
			if (meta is ScalarPropertyMetadata pbsc)
				pbMeta.Scalar = pbsc.ToPb();
			if (meta is StringPropertyMetadata pbst)
				pbMeta.String = pbst.ToPb();
			if (meta is LinkPropertyMetadata pbln)
				pbMeta.Link = pbln.ToPb();
			if (meta is BooleanPropertyMetadata pbbl)
				pbMeta.Boolean = pbbl.ToPb();
			if (meta is VectorPropertyMetadata pbve)
				pbMeta.Vector = pbve.ToPb();
			if (meta is ColorPropertyMetadata pbcc)
				pbMeta.Color = pbcc.ToPb();
			if (meta is TransformPropertyMetadata pbtt)
				pbMeta.Transform = pbtt.ToPb();
			if (meta is JsonPropertyMetadata pbjj)
				pbMeta.Json = pbjj.ToPb();

			// The entry goes into the current response's Metas, so the response that first uses an
			// id also carries its definition.
			constructingResponse.Metas.Add(pbMeta);

			return newMetaId;
		}

		public ResponseLivePropertyInfo.Types.V1 PollForUpdate()
		{
			// Returns null when nothing has been built since the last poll or request.
			if (constructingResponse.Root == null)
				return null;

			var output = constructingResponse;
			// Later hook and watcher writes fill the fresh message, so in watch mode the next poll
			// carries changes rather than the full tree.
			constructingResponse = new ResponseLivePropertyInfo.Types.V1() { RequestId = ResponderId };

			return output;
		}
	}
}
