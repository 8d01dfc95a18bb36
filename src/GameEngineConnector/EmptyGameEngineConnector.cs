/*
 * Implements every member of IGameEngineConnector with an empty body, so setup, creation and
 * disposal calls return at once and create no engine object.
 */
using Velletra.Comm.Prop;
using Velletra.Base.Graphics;
using System.Collections.Generic;

namespace Velletra.LiveRoomSystem.GameEngineConnector
{
    /// <summary>
    /// Callers get no result and no exception from any call, because no method returns a value or
    /// reads its arguments.
    /// </summary>
    public class EmptyGameEngineConnector : IGameEngineConnector
    {
        public void Setup(PropertySetManager propsRoot)
        {
        }

        public void MakeTransform(PropertySetManager props, PropertyId parent = null)
        {
        }

        public void MakeObject(PropertySetManager props, PropertyId mesh, List<PropertyId> materials, PropertyId parent = null)
        {
        }

        public void MakeMesh(PropertySetManager props, Mesh mesh)
        {
        }

        public void MakeTexture(PropertySetManager props, CreateTextureRequest texReq)
        {
        }

        public void MakeMaterial(PropertySetManager props)
        {
        }

        public void MakeLight(PropertySetManager props, PropertyId parent)
        {
        }

        public void MakeAnimationClip(PropertySetManager props, PropertyId parent, CreateAnimationClipRequest req)
        {
        }

        public void DisposeOfPropsRoot()
        {
        }

        public void DisposeOfId(PropertyId disp)
        {
        }
    }
}
