// Stand-in for the product's scripting system (Velletra.HoloScript.*): no script engine; loaded modules are kept and listed until shut down.
using System.Collections.Generic;
using System.Linq;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.Gen;
using Velletra.HoloScript.AuthoritySys;
using Velletra.HoloScript.Environment;
using Velletra.HoloScript.RoomScriptingSystem.ScriptComponents;

namespace Velletra.HoloScript.AuthoritySys
{
    public interface IUserAuthorityManager { }

    public class JournalledAuthorizationManager : IUserAuthorityManager
    {
        public JournalledAuthorizationManager(ISessionCommunication comm, ISessionCommunication userComm, LiveJournal journal) { }
    }
}

namespace Velletra.HoloScript.Environment
{
    public interface IScriptingEnvironment { }
    public interface ITriggerFactory { }
    public interface IRayTesting { }
    public interface ILinkFollower { }
    public interface IDebugVisualizer { }
    public interface IUiConnector { }
}

namespace Velletra.HoloScript.RoomScriptingSystem.ScriptComponents
{
    /// <summary>Who started a script: the property set that spawned it and its unique id.</summary>
    public interface IScriptInitiatorContext
    {
        PropertySetManager OriginatingPropertyContainer { get; }
        string UniqueScriptId { get; }
    }
}

namespace Velletra.HoloScript.RoomScriptingSystem
{
    public interface ILiveScript
    {
        void Shutdown();
    }

    /// <summary>One module loaded into the scripting system; listed until it is shut down.</summary>
    public class LoadedScriptModule : ILiveScript
    {
        private readonly ScriptingSystem owner;

        public string Text { get; }
        public string Name { get; }
        public string Version { get; }
        public IScriptInitiatorContext Initiator { get; }

        internal LoadedScriptModule(ScriptingSystem owner, string text, string name, string version, IScriptInitiatorContext initiator)
        {
            this.owner = owner;
            Text = text;
            Name = name;
            Version = version;
            Initiator = initiator;
        }

        public void Shutdown() => owner.Unload(this);
    }

    public class ScriptingSystem
    {
        private readonly object sync = new object();
        private readonly Setting<IReadOnlyList<LoadedScriptModule>> loadedModules =
            new Setting<IReadOnlyList<LoadedScriptModule>>(new LoadedScriptModule[0]);

        /// <summary>The modules that run now, in load order; a new list is set on every load or shutdown.</summary>
        public IReadonlySetting<IReadOnlyList<LoadedScriptModule>> LoadedModules => loadedModules;

        public ScriptingSystem(ISessionCommunication comm, ISessionCommunication userComm, IScheduler scheduler, LiveJournal journal,
            PropertySetManager propertiesRoot, LiveOpsSystem liveOps, IUserAuthorityManager authority, IScriptingEnvironment env,
            GeneratorFactorySet generatorFactories) { }

        /// <summary>Loads a module and keeps it running; null text loads nothing and returns null.</summary>
        public ILiveScript LoadAndExecuteModule(string scriptText, string moduleName, string moduleVersion, IScriptInitiatorContext context)
        {
            if (scriptText == null) return null;
            var m = new LoadedScriptModule(this, scriptText, moduleName, moduleVersion, context);
            lock (sync) loadedModules.Value = loadedModules.Value.Append(m).ToArray();
            return m;
        }

        internal void Unload(LoadedScriptModule m)
        {
            lock (sync)
            {
                if (loadedModules.Value.Contains(m)) loadedModules.Value = loadedModules.Value.Where(x => x != m).ToArray();
            }
        }

        /// <summary>Shuts down every loaded module.</summary>
        public void Shutdown()
        {
            lock (sync) loadedModules.Value = new LoadedScriptModule[0];
        }
    }
}
