/*
 * Defines the contract through which room logic asks a game engine to build and release scene
 * items described by property sets. It also defines the request objects that carry texture and
 * animation-clip input. Creation methods take the PropertySetManager for the new item and, where
 * given, the PropertyId of a parent. Disposal works either by PropertyId or by releasing the root
 * set passed to Setup.
 */
using Velletra.Comm.Prop;
using Velletra.Base.Graphics;
using Velletra.Holo.HoloComponents;
using System.IO;
using System.Collections.Generic;
using Velletra.Base.Graphics.Image2D;

namespace Velletra.LiveRoomSystem.GameEngineConnector
{
    /// <summary>
    /// An engine-side object that is tied to a PropertyId and released through Dispose.
    /// </summary>
    public interface IManagedEngineObject : System.IDisposable
    {
        PropertyId Id { get; }
    }

    public interface IGameEngineConnector
    {
        void Setup(PropertySetManager propsRoot);
        void MakeTransform(PropertySetManager props, PropertyId parent = null);

        void MakeObject(PropertySetManager props, PropertyId mesh, List<PropertyId> materials, PropertyId parent = null);

        void MakeMesh(PropertySetManager props, Mesh mesh);

        void MakeTexture(PropertySetManager props, CreateTextureRequest texReq);

        void MakeMaterial(PropertySetManager props);

        void MakeLight(PropertySetManager props, PropertyId parent);

        void MakeAnimationClip(PropertySetManager props, PropertyId parent, CreateAnimationClipRequest req);

        void DisposeOfPropsRoot();
        void DisposeOfId(PropertyId disp);
    }

    /// <summary>
    /// ContentAssetTextureTypeManager fills this with a buffered memory stream in Data and its byte
    /// count in Length.
    /// </summary>
    public class CreateTextureRequest
    {
        public TextureAssetHoloStreamComponent HoloTexReq;
        public string Extension;
        public string Name;
        public Stream Data;
        public long Length;
        public ImageTextureTypeEnum TextureType;
        public bool CheckRotMetadata;
    }

    public class CreateAnimationClipRequest
    {
        public AnimationClipHoloComponent HoloAnimReq;
    }
}
