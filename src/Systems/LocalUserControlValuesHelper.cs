/*
 * Mirrors the current local user's control transforms (view, body, head) and animation state into
 * four observable settings that other code reads. The constructor binds to the session's local
 * user. Whenever that binding reports a user, the previous property hooks are dropped, the outputs
 * are reset, and hooks are placed on that user's control properties so each change is copied into
 * the matching setting. Shutdown undoes both levels of binding and resets the outputs again.
 */
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.JournalInterop;
using System;
using System.Collections.Generic;
using System.Numerics;
using TransformProp = Velletra.Comm.Prop.TransformProp;

namespace Velletra.LiveRoomSystem.Systems
{
    public class LocalUserControlValuesHelper
    {
        private ISessionCommunication comm;
        private PropertySetManager propRoot;

        /// <summary>
        /// Hooks on the current user's control properties. It holds at most the four added in
        /// LocalUserArrived, since each arrival clears it first.
        /// </summary>
        private List<IDisposable> controlPropertiesHooks = new List<IDisposable>();
        private IDisposable localUserHook;

        /// <summary>
        /// Read-only views over the private settings below, so only this class writes them while
        /// readers can bind to changes.
        /// </summary>
        public IReadonlySetting<Maybe<TransformProp.TransformComplete>> ControlledView => controlledView;
        public IReadonlySetting<Maybe<TransformProp.TransformComplete>> ControlledBody => controlledBody;
        public IReadonlySetting<Maybe<TransformProp.TransformComplete>> ControlledHead => controlledHead;
        public IReadonlySetting<Maybe<string>> ControlledAnimationState => controlledAnimationState;

        ISetting<Maybe<TransformProp.TransformComplete>> controlledView = new Setting<Maybe<TransformProp.TransformComplete>>(new Maybe<TransformProp.TransformComplete>(default, default));
        ISetting<Maybe<TransformProp.TransformComplete>> controlledBody = new Setting<Maybe<TransformProp.TransformComplete>>(new Maybe<TransformProp.TransformComplete>(default, default));
        ISetting<Maybe<TransformProp.TransformComplete>> controlledHead = new Setting<Maybe<TransformProp.TransformComplete>>(new Maybe<TransformProp.TransformComplete>(default, default));
        ISetting<Maybe<string>> controlledAnimationState = new Setting<Maybe<string>>(new Maybe<string>("", null));

        public LocalUserControlValuesHelper(
            ISessionCommunication comm,
            PropertySetManager propertiesRoot)
        {
            this.comm = comm;
            this.propRoot = propertiesRoot;

            localUserHook = comm.LocalCommUser.Bind(LocalUserArrived);
        }

        /// <summary>
        /// Disposes and forgets every control hook, skipping null entries. Clearing the list keeps
        /// a later arrival or Shutdown from disposing the same hook twice.
        /// </summary>
        private void DisposeControlPropertiesHooks()
        {
            foreach (var hook in controlPropertiesHooks)
                hook?.Dispose();
            controlPropertiesHooks.Clear();
        }

        private void LocalUserArrived(Comm.Comm.LiveApi.ISessionCommunicationLocalUser lu)
        {
            // Old hooks go first, so an update from the previous user's properties cannot
            // overwrite the new user's state. For example, switching from user A to user B
            // disposes A's four hooks, resets the outputs, then binds B's four.
            DisposeControlPropertiesHooks();

            controlledView.Value = new Maybe<TransformProp.TransformComplete>(default, default);
            controlledBody.Value = new Maybe<TransformProp.TransformComplete>(default, default);
            controlledHead.Value = new Maybe<TransformProp.TransformComplete>(default, default);

            controlledAnimationState.Value = new Maybe<string>(default, default);

            // A null user leaves the outputs reset and no hooks in place.
            if (lu != null)
            {
                // All four properties sit under this user's control path, which is keyed by the
                // connection id.
                var controlPath = PropertyDefs.UserProperty(lu.ConnectionId, "control");

                var controlPropView = propRoot.SearchForTransformProperty(controlPath.Push("view"));
                controlPropertiesHooks.Add(controlPropView.BindMaybe(ControlView_Updated));

                var controlPropBody = propRoot.SearchForTransformProperty(controlPath.Push("body"));
                controlPropertiesHooks.Add(controlPropBody.BindMaybe(ControlBody_Updated));

                var controlPropHead = propRoot.SearchForTransformProperty(controlPath.Push("head"));
                controlPropertiesHooks.Add(controlPropHead.BindMaybe(ControlHead_Updated));

                var controlPropAnimState = propRoot.SearchForStringProperty(controlPath.Push("animationState"));
                controlPropertiesHooks.Add(controlPropAnimState.BindMaybe(ControlAnimationState_Updated));
            }
        }

        private void ControlView_Updated(Comm.Prop.Maybe<TransformProp.TransformComplete> obj)
        {
            controlledView.Value = obj;
        }
        private void ControlBody_Updated(Comm.Prop.Maybe<TransformProp.TransformComplete> obj)
        {
            controlledBody.Value = obj;
        }
        private void ControlHead_Updated(Comm.Prop.Maybe<TransformProp.TransformComplete> obj)
        {
            controlledHead.Value = obj;
        }
        private void ControlAnimationState_Updated(Comm.Prop.Maybe<string> obj)
        {
            controlledAnimationState.Value = obj;
        }

        public void Shutdown()
        {
            // The local-user hook is dropped before the control hooks, so no further arrival can
            // add control hooks after they have been cleared.
            localUserHook?.Dispose();
            localUserHook = null;

            DisposeControlPropertiesHooks();

            // Outputs return to the same reset values LocalUserArrived uses, so readers do not
            // keep the last user's transforms after shutdown.
            controlledView.Value = new Maybe<TransformProp.TransformComplete>(default, default);
            controlledBody.Value = new Maybe<TransformProp.TransformComplete>(default, default);
            controlledHead.Value = new Maybe<TransformProp.TransformComplete>(default, default);

            controlledAnimationState.Value = new Maybe<string>(default, default);
        }
    }
}
