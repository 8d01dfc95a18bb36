/*
 * Mirrors each session user into the property tree under a group keyed by connection id. Bindings
 * on the local user and on the connected-user collection create a ConnectedUserProperties for each
 * user and shut it down when that user goes away. The local user also publishes its connection id
 * as "localConnectionId" in the users' globals, where a "home" transform property is defined at
 * construction. Shutdown releases the bindings first, then every per-user subsystem and definition
 * hook.
 */
using Velletra.Base.Settings;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.JournalInterop;
using Velletra.Comm.Prop.SystemProperties;
using System;
using System.Collections.Generic;

namespace Velletra.LiveRoomSystem.Systems
{
    /// <summary>
    /// Keeps copies of all the Users in the room, indexed by connection Id into local Property subsystems
    /// </summary>
    public class UserPropertiesSystem
    {
        private readonly PropertySetManager root;
        private ConnectedUserProperties localUserProps;

        private IDisposable localUserIdDefHook;
        private IDisposable homeDefHook;
        private IDisposable localUserBinding;
        private IDisposable remoteUsersBinding;

        /// <summary>
        /// Keyed by ConnectionId; Dictionary.Add throws if the same id is added again without a
        /// removal in between.
        /// </summary>
        Dictionary<string, ConnectedUserProperties> remoteUserProps = new Dictionary<string, ConnectedUserProperties>();

        private readonly bool copresenceToProps;

        private readonly ISessionCommunication comm;

        public UserPropertiesSystem(ISessionCommunication comm, PropertySetManager root, bool copresenceToProps)
        {
            this.comm = comm;
            this.root = root;
            this.copresenceToProps = copresenceToProps;
            
            localUserBinding = comm.LocalCommUser.Bind(OnLocalUserChange);
            remoteUsersBinding = comm.ConnectedUsers.BindAll(OnRemoteUserAdded, OnRemoteUserRemoved);

            homeDefHook = root.SearchForContainer(PropertyDefs.UsersGlobals)
                                       .DefineTransformProperty("home", null, UserPropertyDefs.User_Home_Meta);
        }

        public void Shutdown()
        {
            // The bindings are released before the subsystems they created are shut down.
            localUserBinding?.Dispose();
            localUserBinding = null;
            remoteUsersBinding?.Dispose();
            remoteUsersBinding = null;
            localUserProps?.Shutdown();
            localUserProps = null;
            localUserIdDefHook?.Dispose();
            localUserIdDefHook = null;
            homeDefHook?.Dispose();
            homeDefHook = null;

            foreach (var kvp in remoteUserProps)
                kvp.Value.Shutdown();
            remoteUserProps.Clear();
        }

        private void OnLocalUserChange(ISessionCommunicationLocalUser u)
        {
            // A new local user replaces the old one: the previous subsystem and its connection-id
            // definition are released first, and a null user leaves both unset.
            if (localUserProps != null)
            {
                localUserProps.Shutdown();
                localUserIdDefHook?.Dispose();
            }
            localUserIdDefHook = null;
            localUserProps = null;
            if (u != null)
            {
                localUserProps = new ConnectedUserProperties(copresenceToProps);
                localUserProps.Setup(root.SearchForContainer(PropertyDefs.UserPropertyGroup(u.ConnectionId)), u, comm);
                localUserIdDefHook = root.SearchForContainer(PropertyDefs.UsersGlobals)
                    .DefineStringProperty("localConnectionId", u.ConnectionId, UserPropertyDefs.User_LocalConnectionId_Meta);
            }
        }

        private void OnRemoteUserAdded(ISessionCommunicationRemoteUser u)
        {
            var newProps = new ConnectedUserProperties(copresenceToProps);
            newProps.Setup(root.SearchForContainer(PropertyDefs.UserPropertyGroup(u.ConnectionId)), u, comm);
            remoteUserProps.Add(u.ConnectionId, newProps);
        }

        private void OnRemoteUserRemoved(ISessionCommunicationRemoteUser u)
        {
            // Removing a connection id that was never added does nothing.
            if (remoteUserProps.TryGetValue(u.ConnectionId, out var remoteUserPropSubsystem))
            {
                remoteUserPropSubsystem.Shutdown();
                remoteUserProps.Remove(u.ConnectionId);
            }
        }
    }
}
