/*
 * Holds one running script for an object and acts as its initiator context, exposing the
 * originating property set and the unique id. The constructor only stores the id. Setup records
 * the room, properties and metadata, then loads and executes the module through the room's script
 * system, passing itself as context. Shutdown stops the script and clears the reference, so a
 * second call does nothing.
 */
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Prop;
using Velletra.HoloScript.RoomScriptingSystem.ScriptComponents;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentObjectTypeManagers
{
    public class ScriptRunInstance : IScriptInitiatorContext
    {
        private RoomSystem rs;
        private HoloScript.RoomScriptingSystem.ILiveScript script;
        private PropertySetManager propertyContainer;

        private NotifyScriptMetadata meta;
        private string scriptUniqueId;

        public PropertySetManager OriginatingPropertyContainer => propertyContainer;

        public string UniqueScriptId => scriptUniqueId;


        public ScriptRunInstance(string scriptUniqueId)
        {
            this.scriptUniqueId = scriptUniqueId;
        }

        public void Setup(RoomSystem rs, PropertySetManager propertyContainer, NotifyScriptMetadata meta, string scriptText)
        {
            this.rs = rs;

            this.propertyContainer = propertyContainer;

            this.meta = meta;

            this.script = rs.ScriptSys.LoadAndExecuteModule(scriptText, meta.ModuleName, meta.ModuleVersion, this);
        }

        public void Shutdown()
        {
            script?.Shutdown();
            script = null;
        }
    }
}
