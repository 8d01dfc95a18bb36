// Stand-in for the product's system properties (Velletra.Comm.Prop.SystemProperties): user and date/time properties, operation permission systems.
using System;
using System.Collections.Generic;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.TransformProp;

namespace Velletra.Comm.Prop.SystemProperties
{
    public static class UserPropertyDefs
    {
        public static readonly TransformPropertyMetadata User_Home_Meta = new TransformPropertyMetadata("Home");
        public static readonly StringPropertyMetadata User_LocalConnectionId_Meta = new StringPropertyMetadata("Local Connection Id");
    }

    // Defines one connected user's properties in that user's group: "userId" and, when copresence
    // goes to properties, the "control" container's view/body/head transforms and animationState.
    public class ConnectedUserProperties
    {
        private static readonly StringPropertyMetadata UserIdMeta = new StringPropertyMetadata("User Id");
        private static readonly TransformPropertyMetadata ControlMeta = new TransformPropertyMetadata("Control Transform");
        private static readonly StringPropertyMetadata AnimationStateMeta = new StringPropertyMetadata("Animation State");

        private readonly bool copresenceToProperties;
        private readonly List<IDisposable> definitions = new List<IDisposable>();

        public ConnectedUserProperties(bool copresenceToProperties)
        {
            this.copresenceToProperties = copresenceToProperties;
        }

        public void Setup(PropertySetManager userGroup, ISessionCommunicationUser user, ISessionCommunication comm)
        {
            definitions.Add(userGroup.DefineStringProperty("userId", user.Id, UserIdMeta));
            if (!copresenceToProperties)
                return;
            var control = userGroup.GetContainer("control");
            foreach (var name in new[] { "view", "body", "head" })
                definitions.Add(control.DefineTransformProperty(name, new TransformComplete(), ControlMeta));
            definitions.Add(control.DefineStringProperty("animationState", "", AnimationStateMeta));
        }

        public void Shutdown()
        {
            foreach (var d in definitions)
                d.Dispose();
            definitions.Clear();
        }
    }

    // Publishes the room system's start time under "/system/datetime".
    public class DateTimeProperties
    {
        private static readonly StringPropertyMetadata StartMeta = new StringPropertyMetadata("Start Time (UTC)");
        private static readonly ScalarPropertyMetadata StartUnixMeta = new ScalarPropertyMetadata("Start Time (Unix seconds)");

        public void Setup(PropertySetManager root)
        {
            var now = DateTimeOffset.UtcNow;
            var node = root.SearchForContainer(new PropertyId("/system/datetime"));
            node.DefineStringProperty("startUtc", now.ToString("o"), StartMeta);
            node.DefineScalarProperty("startUnix", now.ToUnixTimeMilliseconds() / 1000.0, StartUnixMeta);
        }
    }

    // Decides which live operations a client may issue; the stand-ins allow everything.
    public interface IOperationsPermissionSystem
    {
    }

    public class MultiOperationsPermissionSystem : IOperationsPermissionSystem
    {
        public MultiOperationsPermissionSystem(params IOperationsPermissionSystem[] systems)
        {
        }
    }

    public class DefinedPropertiesValueAssigningOperationsPermissionSystem : IOperationsPermissionSystem
    {
        public DefinedPropertiesValueAssigningOperationsPermissionSystem(PropertySetManager root)
        {
        }
    }

    public class DefinedPropertiesDeclaringOperationsPermissionSystem : IOperationsPermissionSystem
    {
        public DefinedPropertiesDeclaringOperationsPermissionSystem(PropertySetManager root)
        {
        }
    }

    public class UserPropertiesPostRestrictor : IOperationsPermissionSystem
    {
    }
}
