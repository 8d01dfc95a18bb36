/*
 * Turns a texture asset described by notify data into property values and an engine texture. The
 * constructor sets the "assettype" string to "texture". Setup registers the manager in the room's
 * TextureAssetsSet under the object's absolute id and defines meta properties. If the object has
 * an asset under the default identifier, Setup fetches and decrypts it, buffers it in memory and
 * passes it to the engine connector's MakeTexture. Dispose removes the registry entry.
 */
using Velletra.Base.ProcessSys;
using Velletra.Comm;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.JournalInterop;
using Velletra.Comm.Prop.StringProp;
using Velletra.Base.Graphics.Image2D;
using Velletra.LiveRoomSystem.GameEngineConnector;
using System;
using System.Threading.Tasks;
using Velletra.Base.Serialization;
using Velletra.Base.Settings;
using Velletra.Comm.Comm.LiveTypes;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentAssetTypeManagers
{
    public class ContentAssetTextureTypeManager : AContentAssetTypeManager
    {
        private INotifyDataObject ndo;

        public ContentAssetTextureTypeManager(PropertySetManager container, RoomSystem rs) : base(container, rs)
        {
            ObjectProps.GetStringProperty("assettype")
                .UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority, new StringGeneratorConst("texture"));
        }

        public override async Task Setup(INotifyDataObject ndo, IProcessFeedback pf)
        {
            this.ndo = ndo;

            // Assigned by indexer under the same string key that Dispose later removes.
            RoomSystem.ObjectManager.Objects.TextureAssetsSet[ObjectProps.AbsoluteId.ToString()] = this;

            //prop for "type" = "asset"
            if (RoomSystem.Options.LoadContentAssetsTextures == true)
            {
                // The "type" = "asset" property is defined only when the room options enable
                // loading content asset textures.
                ObjectProps.DefineStringProperty("type", "asset", PropertyDefs.PropertyContext_Type_Meta).DisposeOnDestroy(this);
            }

            //prop for "assettype" = "texture"
            ObjectProps.DefineStringProperty("assettype", "texture", PropertyDefs.PropertyContext_AssetType_Meta).DisposeOnDestroy(this);

            //prop for "name"
            ObjectProps.GetStringProperty("name")
                .UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority - 1, new StringGeneratorConst(ndo.GetDisplayNameValue()));

            //prop for "usage"
            ObjectProps.DefineStringPropertyDynamic("usage", ndo.Usage.Translating((u) => u.ToString().ToLowerInvariant()), PropertyDefs.Assets_SourceUsage_Meta).DisposeOnDestroy(this);

                /////////////////////////
                // Actual asset (mime type data)

                // This only loads one asset at this time
            if (ndo.Assets.TryGetValue(new ObjectAssetIdentifier(), out var src) == false)
                return;

            // Setup reaches this point only when an asset exists under the default
            // ObjectAssetIdentifier; otherwise it has already returned and left just the
            // properties. The callback reports true once the texture request has been issued.
            await RoomSystem.Environment.ServerContentManager.GetAndDecryptObject<bool>(ndo.ToUoiDeprecateMe(), src, async (uoi2, stream, len, pf2) =>
            {

                // Copies len bytes of the decrypted stream into a memory stream, so the engine
                // receives a seekable buffer whose size matches Length.
                var ms = await stream.GetStreamAsMemoryStreamAsyncOfLength(len, pf);

                // Rotation metadata is not checked, and the texture is treated as a base texture.
                // The extension is lower-cased, so "PNG" becomes "png".
                CreateTextureRequest req = new CreateTextureRequest()
                {
                    Data = ms,
                    Length = len,
                    Extension = ndo.GetFilenameExtension().ToLowerInvariant(),
                    Name = ndo.GetDisplayName().Value,
                    CheckRotMetadata = false,
                    TextureType = ImageTextureTypeEnum.Base,
                };


                RoomSystem.Environment.EngineConnector.MakeTexture(ObjectProps, req);


                // This is registered only after MakeTexture has run, so DisposeOfId is queued only
                // for a texture that was actually requested.
                this.ExecOnDestroy(() =>
                {
                    RoomSystem.Environment.EngineConnector.DisposeOfId(ObjectProps.AbsoluteId);
                });

                return true;

            }, pf);
        }

        public override void Dispose()
        {
            // Uses the same absolute-id key that Setup wrote, before base disposal runs.
            RoomSystem.ObjectManager.Objects.TextureAssetsSet.Remove(ObjectProps.AbsoluteId.ToString());

            base.Dispose();
        }
    }
}
