/*
 * Turns the holo asset attached to a content object into live property containers and engine
 * objects that are added to the space. Setup registers the manager in the room's holo contents set
 * and downloads and decrypts the asset. It converts right-handed data to left-handed and then
 * walks the holo's nodes in depth- and dependency-first order, handing each node to
 * LoadComponentNow. LoadComponentNow first loads any dependency that is still missing, works out
 * the parent path, and sends the component to one Load*Node method chosen by its type. Each of
 * those methods defines properties on the component's container, asks the engine connector to
 * build the matching engine object, and registers cleanup that runs on destroy. The shared
 * loadedComponents set makes each component build only once, and Dispose unregisters the manager
 * and empties that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velletra.Base.Collections;
using Velletra.Base.Core;
using Velletra.Base.Math;
using Velletra.Base.ProcessSys;
using Velletra.Base.Scheduler;
using Velletra.Comm;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.ColorProp;
using Velletra.Comm.Prop.ContainerContext;
using Velletra.Comm.Prop.JournalInterop;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.TransformProp;
using Velletra.Comm.Prop.VectorProp;
using Velletra.Holo;
using Velletra.Holo.HoloComponents;
using Velletra.LiveRoomSystem.GameEngineConnector;
using static Velletra.Holo.HoloComponents.LightHoloComponent;
using BoolProp = Velletra.Comm.Prop.BoolProp;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentObjectTypeManagers
{
    //this is for loading holo content which will ADD new objects (of any arbitrary type) directly into the space
    public class ContentObjectHoloTypeManager : AContentObjectTypeManager
    {
        /// <summary>
        /// Notify data object handed to Setup, kept as a field once Setup starts.
        /// </summary>
        private INotifyDataObject ndo;

        /// <summary>
        /// Ids of components LoadComponentNow has already handled. It is checked on entry and
        /// filled only after a handler returns, so a component reached both from the main walk and
        /// from another component's dependency list is built once.
        /// </summary>
        public HashSet<HoloComponentIdentifier> loadedComponents = new HashSet<HoloComponentIdentifier>();

        /// <summary>
        /// The objecttype string is set through a constant generator under the content-assigned
        /// assignment id and priority.
        /// </summary>
        public ContentObjectHoloTypeManager(PropertySetManager container, RoomSystem rs) : base(container, rs)
        {
            //default, only applies if not defined elsewhere
            ObjectProps.GetStringProperty("objecttype")
                .UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority,
                    new StringGeneratorConst("holo"));
        }

        /// <summary>
        /// The manager is registered before any early return, so it appears in HoloContentsSet even
        /// when loading is switched off, the server content manager is absent, or the object has no
        /// content asset.
        /// </summary>
        public override async Task Setup(INotifyDataObject ndo, IProcessFeedback pf)
        {
            this.ndo = ndo;
            
            // Keyed by the absolute id string, the same key Dispose removes.
            RoomSystem.ObjectManager.Objects.HoloContentsSet[ObjectProps.AbsoluteId.ToString()] = this;
            if (!RoomSystem.Options.LoadContentObjectsHoloContent) return;
            if (RoomSystem.Environment.ServerContentManager == null) return;
            
            // Without an object content asset there is nothing to load, and Setup ends after
            // registration.
            if (!ndo.Assets.TryGetValue(ObjectAssetIdentifier.ObjectContentIdentifier, out var oai)) return;
                
            try
            {
                // The decrypt callback parses the decrypted stream and length straight into a holo
                // with HoloIO.LoadHolo; it never awaits, so the parse runs inside the download
                // call.
                var holo = await RoomSystem.Environment.ServerContentManager.GetAndDecryptObject(ndo.ToUoiDeprecateMe(), oai, async (uoi2, stream, len, pf2) => {
                    return HoloIO.LoadHolo(stream, len);
                }, null);

                // After the download await, control moves back to the scheduler thread, so every
                // property definition and engine connector call below runs there.
                await RoomSystem.Scheduler.ToSchedulerThread();

                // The download can take time, so a cancellation requested meanwhile throws here
                // and is swallowed silently by the outer catch.
                if (pf != null) pf.CancelToken.ThrowIfCancellationRequested();

                // If the object was disposed during the download, nothing is loaded at all.
                if (IsDisposed) return;
                
                //Possibly 'fix' coordinate handedness first
                if (holo.RootMetadata != null && !holo.RootMetadata.LeftHanded)
                {
                    // The conversion only runs when root metadata exists and marks the content as
                    // not left-handed; holos without metadata are loaded as they are.
                    var hc = new HandednessConversion();

                    // Filled by the conversion with a pair of transforms per converted component,
                    // so that the animation fixup can restate animation data against the changed
                    // transforms.
                    var oldToTransforms = new Dictionary<HoloComponentIdentifier, Pair<Matrix34, Matrix34>>();
                    
                    // This runs before FixupAllAnimations because the fixup reads the map this
                    // call fills.
                    hc.ConvertFromRightToLeftHandedAndFixNegativeScales(holo, oldToTransforms);
                    
                    HoloPreprocessing.FixupAllAnimations(holo, oldToTransforms);
                }
                
                //Now that we have all of the dependency information, we load them in in order
                var visited = new Set<HoloComponentIdentifier>();
                // The enumeration is materialized with ToList before any component loads. Each
                // node has its own try, so an exception from one node, including one thrown by the
                // cancellation check, is logged and the loop goes on to the next node.
                foreach (var node in holo.EnumerateAllChildrenDepthAndDependencyFirst(visited).ToList())
                {
                    try
                    {
                        if (pf != null) pf.CancelToken.ThrowIfCancellationRequested();

                        // A dispose seen between nodes ends the whole of Setup, not just this
                        // node.
                        if (IsDisposed) return;

                        LoadComponentNow(node.Component, holo, pf);
                    }
                    catch (Exception ex)
                    {
                        // The log names both the component id and its type id, so a failing node
                        // can be found in the holo.
                        DebugOutput.Error($"Error in LoadComponentNow ({node.Component.ComponentId} of {node.Component.ComponentTypeId}): {ex}");
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Failures outside the per-node loop are reported only through the process
                // feedback messages; with no feedback object they are dropped.
                pf?.Messages?.Error($"Error while loading holo object components: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Public, so a single component of an already loaded holo can be built on demand. An id
        /// already in loadedComponents returns at once.
        /// </summary>
        public void LoadComponentNow(IHoloStreamComponent component, HoloRoot holo, IProcessFeedback pf = null)
        {
            if (pf != null) pf.CancelToken.ThrowIfCancellationRequested();

            if (IsDisposed) return;
            
            if (loadedComponents.Contains(component.ComponentId)) return;

            // Each component's container is named after its component id. This is what lets other
            // nodes reach a sibling by swapping the last path segment for that sibling's id.
            var currContainer = ObjectProps.GetContainer(component.ComponentId.ComponentId.ToString());
                        
            // A null dependency list counts as empty. Dependencies are built first by recursion,
            // which does not pass the feedback object, so cancellation is only checked for this
            // outer component.
            foreach (var dependency in component.Dependencies ?? new List<HoloComponentIdentifier>())
            {
                // The Nothing identifier is not a real component and is skipped rather than looked
                // up.
                if (!loadedComponents.Contains(dependency) && !Equals(dependency, HoloComponentIdentifier.Nothing))//Components can throw us for a loop
                {
                    try
                    {
                        // A dependency id missing from NodesById throws here. It is logged like
                        // any other dependency failure, and the current component still loads.
                        LoadComponentNow(holo.NodesById[dependency].Component, holo);
                    }
                    catch (Exception e)
                    {
                        DebugOutput.Error(e.ToString());
                    }
                }
            }
            
            // Building dependencies can take a while, so cancellation and disposal are checked
            // again before this component is built.
            if (pf != null) pf.CancelToken.ThrowIfCancellationRequested();
            
            if (IsDisposed) return;
            
            // The parent is a sibling path. For example, a container at .../holo/42 whose parent
            // component id is 7 gets .../holo/7, and with no parent (null or Nothing) it gets
            // .../holo/holoRoot.
            var parent = component.ParentComponentId != null && !component.ParentComponentId.Equals(HoloComponentIdentifier.Nothing)
                ? currContainer.AbsoluteId.Pop().Push(component.ParentComponentId.ComponentId.ToString())
                : currContainer.AbsoluteId.Pop().Push("holoRoot");
            
            // Only the first matching type is handled. Geometry, procedural geometry, material and
            // texture handlers take no parent, because other nodes refer to them by id instead of
            // placing them in the hierarchy.
            if (component is TransformNodeHoloStreamComponent tnhsc)
            {
                LoadTransformNode(currContainer, parent, tnhsc);
            }
            else if (component is ObjectHoloStreamComponent ohsc)
            {
                LoadObjectNode(currContainer, parent, ohsc);
            }
            else if (component is GeometryAssetHoloStreamComponent ghsc)
            {
                LoadGeometryNode(currContainer, ghsc);
            } 
            else if (component is ProceduralGeometryAssetHoloStreamComponent pghsc)
            {
                LoadProceduralGeometryNode(currContainer, pghsc);
            }
            else if (component is GenericMaterialAssetHoloStreamComponent gmhsc)
            {
                LoadMaterialNode(currContainer, gmhsc);
            } 
            else if (component is TextureAssetHoloStreamComponent tahsc)
            {
                LoadTextureNode(currContainer, tahsc);
            } 
            else if (component is LightHoloComponent lhsc)
            {
                LoadLightNode(currContainer, parent, lhsc);
            }
            else if (component is AnimationClipHoloComponent achc)
            {
                LoadAnimationNode(currContainer, parent, achc);
            }
            else
            {
                // Unsupported types are only logged at info level and still reach the line below,
                // so they are marked loaded and not tried again.
                DebugOutput.Info($"We don't yet support holo component type '{component.GetType().Name}'.");
            }

            // The id is added only after the handler returns, so if the handler throws, a later
            // call tries this component again.
            loadedComponents.Add(component.ComponentId);
        }

        /// <summary>
        /// Builds a hierarchy node: name, visibility and an SRT transform taken from the
        /// component's transform matrix, then an engine transform under the given parent.
        /// </summary>
        private void LoadTransformNode(PropertySetManager container, PropertyId parent, TransformNodeHoloStreamComponent c)
        {
            container.DefineStringProperty("name", c.Name, PropertyDefs.Objects_Name_Meta).DisposeOnDestroy(this);

            container.DefineBooleanProperty("vis", c.DefaultActive, PropertyDefs.Objects_Visibility_Meta).DisposeOnDestroy(this);

            // FactorFixed gives Euler angles in radians, which are turned into degrees below; for
            // example, 1.5708 becomes about 90.
            var euler = Matrix34.FactorFixed(c.Transform);

            var transformData = new TransformDataSRT()
            {
                translation = c.Transform.D,
                euler = new Float3(Angle.RadiansToDegrees(euler.X), Angle.RadiansToDegrees(euler.Y), Angle.RadiansToDegrees(euler.Z)),
                scale = Matrix34.FactorScale(c.Transform)
            };
            
            container.DefineTransformProperty("transform", new TransformComplete { startData = transformData }, PropertyDefs.Objects_Transform_Meta)
                .DisposeOnDestroy(this);

            // The engine transform is made only after name, visibility and transform are defined
            // on the container it receives.
            RoomSystem.Environment.EngineConnector.MakeTransform(container, parent);
            
            // Engine-side cleanup for this id is queued to run when this manager is destroyed.
            this.ExecOnDestroy(() =>
            {
                RoomSystem.Environment.EngineConnector.DisposeOfId(container.AbsoluteId);
            });
        }

        /// <summary>
        /// Same property setup as a transform node, but built from the offset transform, and the
        /// engine object also gets geometry and material references.
        /// </summary>
        private void LoadObjectNode(PropertySetManager container, PropertyId parent, ObjectHoloStreamComponent c)
        {
            container.DefineStringProperty("name", c.Name, PropertyDefs.Objects_Name_Meta).DisposeOnDestroy(this);

            container.DefineBooleanProperty("vis", c.DefaultActive, PropertyDefs.Objects_Visibility_Meta).DisposeOnDestroy(this);

            var euler = Matrix34.FactorFixed(c.OffsetTransform);

            var transformData = new TransformDataSRT()
            {
                translation = c.OffsetTransform.D,
                euler = new Float3(Angle.RadiansToDegrees(euler.X), Angle.RadiansToDegrees(euler.Y), Angle.RadiansToDegrees(euler.Z)),
                scale = Matrix34.FactorScale(c.OffsetTransform)
            };
            container.DefineTransformProperty("transform", new TransformComplete { startData = transformData }, PropertyDefs.Objects_Transform_Meta)
                .DisposeOnDestroy(this);

            // Materials are passed as sibling container paths built from each material's component
            // id, not as loaded objects.
            var mats = new List<PropertyId>();
            foreach (var m in c.Materials)
            {
                mats.Add(container.AbsoluteId.Pop().Push(m.ComponentId.ToString()));
            }

            // If the geometry reference is not valid, geo stays null and MakeObject gets no mesh.
            PropertyId geo = null;
            if (c.Geometry.IsValid())
            {
                geo = container.AbsoluteId.Pop().Push(c.Geometry.ComponentId.ToString());
            }
            
            RoomSystem.Environment.EngineConnector.MakeObject(container, geo, mats,parent);
            
            this.ExecOnDestroy(() =>
            {
                RoomSystem.Environment.EngineConnector.DisposeOfId(container.AbsoluteId);
            });
        }

        /// <summary>
        /// Textures define no properties; the whole component goes to the engine inside the
        /// request.
        /// </summary>
        private void LoadTextureNode(PropertySetManager container, TextureAssetHoloStreamComponent c)
        {
            var req = new CreateTextureRequest
            {
                HoloTexReq = c
            };
            
            RoomSystem.Environment.EngineConnector.MakeTexture(container, req);
                        
            this.ExecOnDestroy(() =>
            {
                RoomSystem.Environment.EngineConnector.DisposeOfId(container.AbsoluteId);
            });
        }

        private void LoadGeometryNode(PropertySetManager container, GeometryAssetHoloStreamComponent c)
        {
            // The stored mesh is handed to the engine as it is.
            RoomSystem.Environment.EngineConnector.MakeMesh(container, c.Mesh);
            
            this.ExecOnDestroy(() =>
            {
                RoomSystem.Environment.EngineConnector.DisposeOfId(container.AbsoluteId);
            });
        }

        private void LoadProceduralGeometryNode(PropertySetManager container, ProceduralGeometryAssetHoloStreamComponent c)
        {
            // The procedural description is expanded into a mesh at load time, and only the result
            // reaches the engine.
            RoomSystem.Environment.EngineConnector.MakeMesh(container, c.Mesh.BuildProceduralMesh());
            
            this.ExecOnDestroy(() =>
            {
                RoomSystem.Environment.EngineConnector.DisposeOfId(container.AbsoluteId);
            });
        }

        private void LoadMaterialNode(PropertySetManager container, GenericMaterialAssetHoloStreamComponent c)
        {
            // The type and parttype strings mark the container as a material part, the same pair
            // of names used by the light and animation handlers.
            container.DefineStringProperty("type", "part", PropertyDefs.PropertyContext_Type_Meta).DisposeOnDestroy(this);
            container.DefineStringProperty("parttype", "material", PropertyDefs.PropertyContext_Type_Meta).DisposeOnDestroy(this);

            container.DefineStringProperty("name", c.Name, PropertyDefs.Objects_Name_Meta).DisposeOnDestroy(this);

            container.DefineStringProperty("shader", c.Shader, MaterialPropertyDefs.Materials_Shader_Meta).DisposeOnDestroy(this);

            // Holds the parameter properties defined for the current shader, so that a shader
            // change can remove them before the next shader's properties are defined.
            var currShaderDefs = new List<IDisposable>();

            // Runs for each shader value the property delivers, so editing the shader property
            // rebuilds the parameter set of the material.
            container.GetStringProperty("shader").Bind(shader =>
            {
                //clean up prev. shader def decls
                foreach (var currShaderDef in currShaderDefs) currShaderDef.Dispose();
                currShaderDefs.Clear();

                //lookup new shader properties
                var shdRec = ShaderDescriptions.Instance.LookupShader(shader);
                // With an unknown shader the old parameters are already gone and no new ones are
                // defined.
                if (shdRec == null) return;

                // Each parameter group follows the same rule: the shader description's default is
                // used unless the component has a value under the same keyword, and the property
                // name is the sanitized keyword.
                foreach (var shi in shdRec.ColorPropAndShaderKeys)
                {
                    var iGenerator = shi.DefaultValue;
                    if (c.ColorParameters.ContainsKey(shi.PropKeyword))
                    {
                        iGenerator = new ColorGeneratorConst(c.ColorParameters[shi.PropKeyword]);
                    }

                    currShaderDefs.Add(SdkShaderDefinitionHelpers.DefineColor(container, PropertyId.SanitizePropertyPathName(shi.PropKeyword), iGenerator, shi.Metadata));
                }

                foreach (var bmp in shdRec.BooleanPropAndShaderKeys)
                {
                    var iGenerator = bmp.DefaultValue;
                    if (c.ScalarParameters.ContainsKey(bmp.PropKeyword))
                    {
                        // Booleans are stored as scalars in the holo and read as true above 0.5,
                        // so 1.0 gives true while 0.5 and 0 give false.
                        iGenerator = new BoolProp.BooleanGeneratorConst(c.ScalarParameters[bmp.PropKeyword] > 0.5);
                    }

                    currShaderDefs.Add(SdkShaderDefinitionHelpers.DefineBoolean(container, PropertyId.SanitizePropertyPathName(bmp.PropKeyword), iGenerator, bmp.Metadata));
                }

                foreach (var vp in shdRec.VectorPropAndShaderKeys)
                {
                    var iGenerator = vp.DefaultValue;
                    if (c.VectorParameters.ContainsKey(vp.PropKeyword))
                    {
                        iGenerator = new VectorGeneratorConst(c.VectorParameters[vp.PropKeyword]);
                    }

                    currShaderDefs.Add(SdkShaderDefinitionHelpers.DefineVector(container, PropertyId.SanitizePropertyPathName(vp.PropKeyword), iGenerator, vp.Metadata));
                }

                foreach (var tp in shdRec.TexturePropAndShaderKeys)
                {
                    var iGenerator = tp.DefaultValue;
                    if (c.TextureParameters.ContainsKey(tp.PropKeyword))
                    {
                        //Our temporary hack is to link through to the component ID, which *should* allow linking to the 'part'
                        iGenerator = new PropertyId($"../{c.TextureParameters[tp.PropKeyword].ComponentId}");
                    }

                    currShaderDefs.Add(SdkShaderDefinitionHelpers.DefineTexture(container, PropertyId.SanitizePropertyPathName(tp.PropKeyword), iGenerator, tp.Metadata));
                }

                foreach (var up in shdRec.UvPropAndShaderKeys)
                {
                    var iGenerator = up.DefaultValue;
                    if (c.VectorParameters.ContainsKey(up.PropKeyword))
                    {
                        iGenerator = new VectorGeneratorConst(c.VectorParameters[up.PropKeyword]);
                    }

                    currShaderDefs.Add(SdkShaderDefinitionHelpers.DefineUv(container, PropertyId.SanitizePropertyPathName(up.PropKeyword), iGenerator, up.Metadata));
                }

                foreach (var smp in shdRec.ScalarPropAndShaderKeys)
                {
                    var iGenerator = smp.DefaultValue;
                    if (c.ScalarParameters.ContainsKey(smp.PropKeyword))
                    {
                        iGenerator = new ScalarGeneratorConst(c.ScalarParameters[smp.PropKeyword]);
                    }

                    currShaderDefs.Add(SdkShaderDefinitionHelpers.DefineScalar(container, PropertyId.SanitizePropertyPathName(smp.PropKeyword), iGenerator, smp.Metadata));
                }

                foreach (var kmp in shdRec.KeywordPropAndShaderKeys)
                {
                    var iGenerator = kmp.DefaultValue;
                    if (c.KeywordParameters.ContainsKey(kmp.PropKeyword))
                    {
                        // Keyword overrides are stored as generators already, so they are used
                        // with no wrapping.
                        iGenerator = c.KeywordParameters[kmp.PropKeyword];
                    }

                    currShaderDefs.Add(SdkShaderDefinitionHelpers.DefineKeyword(container, PropertyId.SanitizePropertyPathName(kmp.PropKeyword), iGenerator, kmp.Metadata));
                }
                
                foreach (var cmp in shdRec.CustomPropAndShaderKeys)
                {
                    var iGenerator = cmp.DefaultValue;
                    if (c.CustomParameters.ContainsKey(cmp.PropKeyword))
                    {
                        iGenerator = c.CustomParameters[cmp.PropKeyword];
                    }

                    currShaderDefs.Add(SdkShaderDefinitionHelpers.DefineCustom(container, PropertyId.SanitizePropertyPathName(cmp.PropKeyword), iGenerator, cmp.Metadata));
                }

                // Every definition is also tied to destroy, so properties still alive when the
                // object goes away are removed with it, whichever shader was last applied.
                foreach (var iDisposable in currShaderDefs)
                {
                    iDisposable.DisposeOnDestroy(this);
                }
            }).DisposeOnDestroy(this);
            

            // The material is made after the shader binding is in place, so the container already
            // holds the parameter properties when the engine gets it.
            RoomSystem.Environment.EngineConnector.MakeMaterial(container);
            
            this.ExecOnDestroy(() =>
            {
                RoomSystem.Environment.EngineConnector.DisposeOfId(container.AbsoluteId);
            });
        }

        private void LoadLightNode(PropertySetManager container, PropertyId parent, LightHoloComponent c)
        {
            //Need to define parttype, type
            container.DefineStringProperty("type", "part", PropertyDefs.PropertyContext_Type_Meta).DisposeOnDestroy(this);
            // Marks the container as a light part; lightType is then written as the enum's name so
            // BindEnum below can parse it back.
            container.DefineStringProperty("parttype", "light", PropertyDefs.PropertyContext_Type_Meta).DisposeOnDestroy(this);

            container.DefineStringProperty("lightType", c.LightType.ToString(), PropertyDefs.Objects_LightType_Meta).DisposeOnDestroy(this);

            //If we receive the defs before the prop value, we don't know KNOW the value of the prop, so we need to disable and re-enable it if it changes
            //Note that we'll know if the value is for our light now.

            IDisposable spotAngleOuterDef = null;
            IDisposable spotAngleInnerDef = null;
            // Spot angles from the component are defined only while the type is Spot. Any other
            // type disposes them and sets the fields to null, so a later switch back to Spot
            // defines them again from the same component values.
            container.GetStringProperty("lightType").BindEnum<LightTypeEnum>(lightType =>
            {
                if (lightType == LightTypeEnum.Spot)
                {
                    spotAngleOuterDef = container.DefineScalarProperty("spotAngleOuterDegrees", c.SpotAngleOuter, PropertyDefs.Objects_SpotAngleOuterDegrees_Meta);
                    spotAngleInnerDef = container.DefineScalarProperty("spotAngleInnerDegrees", c.SpotAngleInner, PropertyDefs.Objects_SpotAngleInnerDegrees_Meta);
                }
                else
                {
                    spotAngleInnerDef?.Dispose();
                    spotAngleInnerDef = null;
                    spotAngleOuterDef?.Dispose();
                    spotAngleOuterDef = null;
                }
            }).DisposeOnDestroy(this);
            // Spot angle definitions still held at destroy are removed with the object.
            this.ExecOnDestroy(() =>
            {
                spotAngleInnerDef?.Dispose();
                spotAngleOuterDef?.Dispose();
            });

            // Shadow mode is also written as the enum name.
            container.DefineStringProperty("shadowMode", c.ShadowType.ToString(), PropertyDefs.Objects_ShadowMode_Meta).DisposeOnDestroy(this);
            container.DefineScalarProperty("lightIntensity", c.LightIntensity, PropertyDefs.Objects_LightIntensity_Meta).DisposeOnDestroy(this);
            container.DefineColorProperty("lightColor", c.LightColor, PropertyDefs.Objects_LightColor_Meta).DisposeOnDestroy(this);
            container.DefineScalarProperty("lightIndirectMultiplier", c.LightIndirectMultiplier, PropertyDefs.Objects_LightIndirectMultiplier_Meta).DisposeOnDestroy(this);
            container.DefineScalarProperty("lightRange", c.LightRange, PropertyDefs.Objects_LightRange_Meta).DisposeOnDestroy(this);
            container.DefineScalarProperty("shadowStrength", c.ShadowStrength, PropertyDefs.Objects_ShadowStrength_Meta).DisposeOnDestroy(this);
            // For lights, the shared vis property carries the component's enable flag.
            container.DefineBooleanProperty("vis", c.LightEnable, PropertyDefs.Objects_LightEnable_Meta).DisposeOnDestroy(this);
            
            // Adds a holo part context with the light kind to the container, and it is removed on
            // destroy.
            container.AddContext(new HoloPartPropertyContainerContext(container.AbsoluteId, "light")).DisposeOnDestroy(this);
            
            // The engine light is made after every light property and the context exist on the
            // container.
            RoomSystem.Environment.EngineConnector.MakeLight(container, parent);
            
            this.ExecOnDestroy(() =>
            {
                RoomSystem.Environment.EngineConnector.DisposeOfId(container.AbsoluteId);
            });

        }
        
        /// <summary>
        /// Builds an animation part that starts disabled, at weight 1, with zero playback time,
        /// length and loop "None"; the clip data itself goes to the engine in the request.
        /// </summary>
        private void LoadAnimationNode(PropertySetManager container, PropertyId parent, AnimationClipHoloComponent c)
        {
            container.DefineStringProperty("type", "part", PropertyDefs.PropertyContext_Type_Meta).DisposeOnDestroy(this);
            container.DefineStringProperty("parttype", "animation", PropertyDefs.PropertyContext_Type_Meta).DisposeOnDestroy(this);

            container.DefineStringProperty("name", c.Name, PropertyDefs.Objects_Name_Meta).DisposeOnDestroy(this);

            //Data that will be in all animations
            container.DefineBooleanProperty("animationEnabledState", false, PropertyDefs.Objects_AnimationEnabledState_Meta).DisposeOnDestroy(this);
            container.DefineScalarProperty("animationWeight", 1, PropertyDefs.Objects_AnimationWeight_Meta).DisposeOnDestroy(this);
            container.DefineScalarProperty("playbackTime", 0, PropertyDefs.Objects_AnimationPlaybackTime_Meta).DisposeOnDestroy(this);
            
            // Right after its definition with 0, playbackTime gets a playback generator under the
            // content-assigned assignment, so its value comes from that generator.
            container.GetScalarProperty("playbackTime").UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority, new ScalarGeneratorPlaybackBasic(false, 0, 1));

            container.DefineScalarProperty("playbackLength", 0, PropertyDefs.Objects_PlaybackLength_Meta).DisposeOnDestroy(this);
            container.DefineStringProperty("playbackLoop", "None", PropertyDefs.Objects_AnimationPlaybackLoop_Meta).DisposeOnDestroy(this);
            
            // The animation clip is created under the parent path, like lights, transforms and
            // objects.
            RoomSystem.Environment.EngineConnector.MakeAnimationClip(container, parent, new CreateAnimationClipRequest()
            {
                HoloAnimReq = c
            });

            this.ExecOnDestroy(() =>
            {
                RoomSystem.Environment.EngineConnector.DisposeOfId(container.AbsoluteId);
            });


        }

        /// <summary>
        /// Unregistering comes first, using the same key Setup used, so the holo contents set drops
        /// this manager before base disposal.
        /// </summary>
        public override void Dispose()
        {
            RoomSystem.ObjectManager.Objects.HoloContentsSet.Remove(ObjectProps.AbsoluteId.ToString());
            
            // The set is cleared only after base disposal, and later LoadComponentNow calls return
            // early because IsDisposed is checked first.
            base.Dispose();

            //clean out any remaining references
            loadedComponents.Clear();
        }
    }
}
