/*
 * Builds a room session on top of a session communication link: the constructor wires the property
 * tree, live journal, permission, authority, scripting and translation subsystems to one
 * communication object and subscribes to its events. InitializeConnection then opens the
 * connection once, optionally asking for a cached journal. The journal handlers run through
 * journalLoadSequence: the begin handler loads a matching local journal cache, the section
 * handlers apply the cached and received entries, and the final section switches the status to
 * Live and replays the operations buffered meanwhile. Connection and error events drive a status
 * setting that the Await methods and registered lifecycle hooks observe, and Shutdown undoes the
 * subscriptions.
 */
using Google.Protobuf;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using Velletra.Base.Collections;
using Velletra.Base.Core;
using Velletra.Base.ProcessSys;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.AssetLocation;
using Velletra.Comm.Comm;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.ContainerContext;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.SystemProperties;
using Velletra.HoloScript.AuthoritySys;
using Velletra.HoloScript.Environment;
using Velletra.HoloScript.RoomScriptingSystem;
using Velletra.LiveRoomSystem.LiveObjectManagement;
using Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers;
using Velletra.LiveRoomSystem.Systems;
using Velletra.RtcCommon;

namespace Velletra.LiveRoomSystem
{
    /// <summary>
    /// Owns the subsystems of one connection to one room; a single instance can be initialized only
    /// once and is replaced, not restarted, after failure or shutdown.
    /// </summary>
    public class RoomSystem 
    {
        public ISessionCommunication Comm { get; private set; }
        public LiveJournal LiveJournal { get; private set; }
        public RoomObjectsSystem ObjectManager { get; private set; }
        public PropertySetManager PropertiesRoot { get; private set; }
        public LiveOpsSystem LiveOpsSys { get; private set; }
        public IUserAuthorityManager AuthoritySys { get; private set; }
        public ScriptingSystem ScriptSys { get; private set; }
        public UndoRedoStack UndoRedoStack { get; private set; }
        public TranslationRequestPipeline TranslationSystem { get; private set; }
        public LocalUserControlValuesHelper UserControlValuesHelper { get; private set; }
        public IOperationsPermissionSystem OperationsPermissionSystem { get; private set; }
        public PeerPropertyCommunicationsSystem PeerPropertiesSystem { get; private set; }
        public DateTimeProperties DateTimeProperties { get; private set; }
        public GeneratorFactorySet GeneratorFactories { get; private set; }
        public RoleHash OrgRole { get; private set; }
        public RoleHash RoomRole { get; private set; }

        /// <summary>
        /// Maps keys to the property set managers of every asset context container found under
        /// PropertiesRoot, as exposed by PropertyContextsLookup.
        /// </summary>
        public NotifyDictionary<string, PropertySetManager> AssetContexts;

        private UserPropertiesSystem userPropertiesSystem;

        /// <summary>
        /// Set for each non-null local user when a policy evaluator exists, from the organization
        /// role and the role for the current session id; it stays null otherwise.
        /// </summary>
        private Setting<PolicyContext> policyContext = new Setting<PolicyContext>(null);
        public IReadonlySetting<PolicyContext> PolicyContext => policyContext;

        /// <summary>
        /// Filled from the room metadata carried by the begin-journal message, so it stays null
        /// until the first journal begins.
        /// </summary>
        private readonly Setting<RoomMetadata> connectedRoom = new Setting<RoomMetadata>(null);
        public IReadonlySetting<RoomMetadata> ConnectedRoom => connectedRoom;

        /// <summary>
        /// Starts at ReadyToConnect, which is the only state InitializeConnection accepts; the Comm
        /// handlers below move it through Connecting, ProcessingInitialState, Live, Reconnecting,
        /// Closed and Error.
        /// </summary>
        private Setting <RoomSystemStatus> systemStatus = new Setting<RoomSystemStatus>(new RoomSystemStatus { Status = RoomSystemStatusEnum.ReadyToConnect });
        public IReadonlySetting<RoomSystemStatus> SystemStatus => systemStatus;
        public IRtcContext RtcContext { get; private set; }

        /// <summary>
        /// Reads through Environment, so its value depends on when Environment is assigned in the
        /// constructor.
        /// </summary>
        public IScheduler Scheduler => Environment?.Scheduler;

        public INetworkRequestImplementation NetworkImpl => Environment.NetworkRequestImpl;

        public IRoomSystemEnvironment Environment { get; private set; } 
        public IRoomSystemOptions Options { get; private set; }
        /// <summary>
        /// Notified in registration order on user, journal, connection, close and error events; the
        /// list allows duplicates.
        /// </summary>
        private List<IRoomSystemLifecycleHook> lifecycleHooks = new List<IRoomSystemLifecycleHook>();
        private string sessionId;

        /// <summary>
        /// Subscriptions to Comm settings, disposed and cleared by Shutdown.
        /// </summary>
        private List<IDisposable> hooks = new List<IDisposable>();
        /// <summary>
        /// Forwards to the main constructor and drops deviceInfo.
        /// </summary>
        [Obsolete("deviceInfo has been deprecated and is instead supplied statically through IntegrationInfo. Use the constructor without the deviceInfo parameter.")]
        public RoomSystem(IRtcContext rtcContext, IRoomSystemEnvironment env = null, IRoomSystemOptions options=null, Func<ISessionWebsocketRaw> websocketFactory = null, ClientProvidedIntegrationInfo deviceInfo = null,
            JournalRequestInfo journalRequestInfo=null) : this(rtcContext,env,options,websocketFactory,journalRequestInfo) {}

        /// <summary>
        /// Requires IntegrationInfo.Info to be set; options are cloned when given, so later changes
        /// by the caller do not reach this instance.
        /// </summary>
        public RoomSystem(IRtcContext rtcContext, IRoomSystemEnvironment env=null, IRoomSystemOptions options = null,  Func<ISessionWebsocketRaw> websocketFactory=null,JournalRequestInfo journalRequestInfo=null)
        {
            if (IntegrationInfo.Info == null)
            {
                throw new ApplicationException("Precondition failure: IntegrationInfo needs to be assigned before " +
                                               "initializing a Connection.");
            }

            RtcContext = rtcContext;
            Environment = env;
            Options = (options != null) ? RoomSystemOptions.Clone(options) : new RoomSystemOptions();
            
            OriginalJournalRequestInfo = journalRequestInfo ?? new JournalRequestInfo();
                    
            // Scheduler here resolves through the env passed in, because the default environment
            // is only filled in further down.
            journalLoadSequence = new TaskSequence(Scheduler);

            GeneratorFactories = new GeneratorFactorySet();
            GeneratorFactories.InitializeSystemGeneratorFactories();
            
            // Passes the caller's options object, not the clone, for the audio level memory.
            Comm = new SessionCommunication(websocketFactory,Scheduler,rtcContext, options?.AudioLevelsMemory);
            PropertiesRoot = PropertySetManager.CreateRoot(GeneratorFactories);

            LiveJournal = new LiveJournal(PropertiesRoot,Scheduler);

            // When no translation language was given, it follows the local user's
            // "language-translated" metadata value and changes with it; it is null while there is
            // no local user, user data or value.
            if (Options.TranslationLanguage == null)
            {
                (Options as RoomSystemOptions).TranslationLanguage = Comm.LocalCommUser.SubSettingReadonly(
                        lu => (lu != null) ? lu.User?.UserData : null)
                    .Translating(ud => (ud != null) ? ud.UserMetadata.LookupC("language-translated") : null);
            }
            
            // Object management is built only with an engine connector and when chats or content
            // metadata are to be loaded; otherwise ObjectManager stays null, which Shutdown allows
            // for.
            if (Environment?.EngineConnector != null)
            {
                if (Options.LoadObjectsChats || Options.LoadContentObjectsMetadata)
                {
                    ObjectManager = new RoomObjectsSystem(LiveJournal, PropertiesRoot, this);
                }
            }

            AssetContexts = new PropertyContextsLookup<IBaseAssetPropertyContext>(PropertiesRoot).AllContextContainers;

            // Copresence is mirrored into properties unless the options switch it off; with no
            // options it defaults to true.
            userPropertiesSystem = new UserPropertiesSystem(Comm, PropertiesRoot, options?.CopresenceToProperties ?? true);

            // Combines the checks for assigning defined property values, declaring defined
            // properties and posting user properties.
            this.OperationsPermissionSystem = new MultiOperationsPermissionSystem(
                new DefinedPropertiesValueAssigningOperationsPermissionSystem(PropertiesRoot),
                new DefinedPropertiesDeclaringOperationsPermissionSystem(PropertiesRoot),
                new UserPropertiesPostRestrictor());
                             
            LiveOpsSys         = new LiveOpsSystem(Comm, LiveJournal, this.OperationsPermissionSystem,Options);
            AuthoritySys       = new JournalledAuthorizationManager(Comm, Comm, LiveJournal);
            UndoRedoStack      = new UndoRedoStack();
            DateTimeProperties = new DateTimeProperties();
            DateTimeProperties.Setup(PropertiesRoot);
            
            UserControlValuesHelper     = new LocalUserControlValuesHelper(Comm,PropertiesRoot);

            // A missing environment is replaced by a default with a framework network
            // implementation and a loading status that is always complete.
            Environment = env ?? new RoomSystemEnvironment
            {
                NetworkRequestImpl = new FrameworkNetworkRequestImplementation(),
                LoadingStatus = new LoadingStatusAlwaysComplete(Scheduler)
            };
            // A caller-supplied RoomSystemEnvironment with gaps gets the same defaults filled in
            // per member; other environment types are used unchanged.
            if (Environment is RoomSystemEnvironment rse)
            {
                if (rse.LoadingStatus == null)
                {
                    rse.LoadingStatus = new LoadingStatusAlwaysComplete(Scheduler);
                }

                if (rse.NetworkRequestImpl == null)
                {
                    rse.NetworkRequestImpl = new FrameworkNetworkRequestImplementation();
                }
            }
            
            // Built after the environment is settled, so scripting receives the final Environment.
            ScriptSys = new ScriptingSystem(Comm, Comm, Scheduler, LiveJournal, PropertiesRoot, LiveOpsSys, AuthoritySys, Environment,GeneratorFactories);

            // The pipeline exists only when a language source was supplied or derived above;
            // otherwise TranslationSystem stays null.
            if (Options.TranslationLanguage != null)
            {
                TranslationSystem = new TranslationRequestPipeline(Comm, Options.TranslationLanguage);
            }

            PeerPropertiesSystem = new PeerPropertyCommunicationsSystem(this);

            // Each subscription here is matched by an unsubscription or a dispose in Shutdown.
            hooks.Add(Comm.ServerConnectionStatus.Hook((cse) => { Comm_StatusChange(cse); }));
           
            Comm.ErrorEvent               += CommOnErrorEvent;
            Comm.BeginReceiveJournalEvent += CommOnBeginReceiveJournal;
            Comm.ContinueReceiveJournalEvent += CommOnContinueReceiveJournal;
            Comm.JournalOperationEvent    += CommOnJournalOperationEvent;
            Comm.TransientEvent           += CommOnTransientEvent;
            Comm.JournalClearEvent        += CommOnJournalClearEvent;
            Comm.GenericMessageEvent      += CommOnGenericMessageEvent;
            Comm.SocketDeadEvent          += CommOnSocketDeadEvent;

            hooks.Add(Comm.LocalCommUser.Hook(Comm_LocalUserChange));
        }

        /// <summary>
        /// Reacts to every change of the local communication user, including the change to null,
        /// which is forwarded to the lifecycle hooks unchanged.
        /// </summary>
        private void Comm_LocalUserChange(ISessionCommunicationLocalUser lu)
        {
            if (lu != null) {
                // The roles come from RolesMaintainer even though the check is made on
                // PolicyEvaluator.
                if (Environment.PolicyEvaluator != null) {
                    OrgRole = Environment.RolesMaintainer.GetRolesForContext(lu.Id, "client");
                    RoomRole = Environment.RolesMaintainer.GetRolesForContext(lu.Id, Comm.SessionId);
                    policyContext.Value = new PolicyContext(OrgRole, RoomRole);
                    
                    var videoRecv = Environment.PolicyEvaluator.EvaluatePolicy("space:communications:videoRecv", policyContext);
                    var audioRecv = Environment.PolicyEvaluator.EvaluatePolicy("space:communications:audioRecv", policyContext);
                    var cameraInput = Environment.PolicyEvaluator.EvaluatePolicy("space:communications:cameraInput", policyContext);
                    var streamInput = Environment.PolicyEvaluator.EvaluatePolicy("space:communications:streamInput", policyContext);
                    var voiceInput = Environment.PolicyEvaluator.EvaluatePolicy("space:communications:voiceInput", policyContext);
                    // Camera and screen stream input must both be allowed for the video side of
                    // sending.
                    var cameraAndStreamInput = new MultiWrappedSettingAnd(cameraInput.LiveValue, streamInput.LiveValue);
                    // Sending combines voice input with that video allowance, and receiving
                    // combines audio and video receive, each pair mapped to an RtcModeEnum by
                    // ModeEnumExtensions.From; the results are live settings, so policy changes
                    // keep flowing into the user.
                    var sendAllowance = new MultiTranslatingSetting<bool, bool, RtcModeEnum>(voiceInput.LiveValue, cameraAndStreamInput, ModeEnumExtensions.From);
                    var receiveAllowance = new MultiTranslatingSetting<bool, bool, RtcModeEnum>(audioRecv.LiveValue, videoRecv.LiveValue, ModeEnumExtensions.From);
                    lu.BindRtcAllowances(sendAllowance, receiveAllowance);
                }
                // Tells the undo stack the local connection id before hooks run.
                UndoRedoStack.UpdateLocalConnectionId(lu.ConnectionId);
                lifecycleHooks.ForEach(h=>h.OnLocalUserInfo(lu));
            }
            else {
                lifecycleHooks.ForEach(h=>h.OnLocalUserInfo(lu));
            }
        }
        /// <summary>
        /// Throws once the status has left ReadyToConnect, whether through an earlier call or
        /// through Comm status events.
        /// </summary>
        public void InitializeConnection(RestApiEndpoint ep,string sessionId)
        {
            if (systemStatus.Value.Status != RoomSystemStatusEnum.ReadyToConnect)
            {
                throw new InvalidOperationException("Cannot initialize a room system twice. If it fails or is stopped, create a new one.");
            }

            this.sessionId = sessionId;
            // Starts from the caller's request and is replaced only when a cached journal exists
            // for the same session id and filter.
            CacheIncludedJournalRequestInfo = OriginalJournalRequestInfo;
                        
            if (Environment.ServerContentManager != null)
            {
                journalCacheKey = Environment.ServerContentManager.JournalCache.GetCacheKeyForRoomAndFilter(sessionId,OriginalJournalRequestInfo);
                var cachedIdentAndTime = Environment.ServerContentManager.JournalCache.LookupCachedIdentAndTimestampForCacheKey(journalCacheKey);
                if (cachedIdentAndTime != null)
                {                                                
                    // Repeats the original include and exclude paths and the unfiltered flag,
                    // adding the cached ident and timestamp.
                    CacheIncludedJournalRequestInfo = new JournalRequestInfo
                    {
                        CacheIdent = cachedIdentAndTime.Item1,
                        CacheTime = cachedIdentAndTime.Item2,
                        PropertyPathsIncluded = { OriginalJournalRequestInfo.PropertyPathsIncluded},
                        PropertyPathsExcluded = {OriginalJournalRequestInfo.PropertyPathsExcluded},
                        Unfiltered = OriginalJournalRequestInfo.Unfiltered
                    };
                }
            }
            
            // sessionId and CacheIncludedJournalRequestInfo must be set before this, since the
            // begin-journal handler reads both.
            Comm.Initialize(ep,sessionId,CacheIncludedJournalRequestInfo);
        }

        /// <summary>
        /// Resolves on ProcessingInitialState, which Comm_StatusChange sets on Connected, or on
        /// Closed or Error so a failed connection does not leave the caller waiting.
        /// </summary>
        public async Task AwaitConnected() { await systemStatus.AwaitPredicate(ss=>ss.Status==RoomSystemStatusEnum.ProcessingInitialState || 
                                                                                   ss.Status==RoomSystemStatusEnum.Closed || 
                                                                                   ss.Status==RoomSystemStatusEnum.Error);}

        /// <summary>
        /// Resolves once the final journal section has set Live, or on Closed or Error.
        /// </summary>
        public async Task AwaitJournalProcessed() { await systemStatus.AwaitPredicate(ss=>ss.Status==RoomSystemStatusEnum.Live || 
                                                                                          ss.Status==RoomSystemStatusEnum.Closed || 
                                                                                          ss.Status==RoomSystemStatusEnum.Error);}

        /// <summary>
        /// Returns null when the connection is closed, either before the call or while waiting;
        /// otherwise it waits for whichever comes first, a local user or Closed.
        /// </summary>
        public async Task<ISessionCommunicationLocalUser> AwaitLocalUser() {
            if (Comm.ServerConnectionStatus.Value == ConnectionStatusEnum.Closed) return null;
            if (Comm.LocalCommUser.Value != null) return Comm.LocalCommUser.Value;
            
            await Task.WhenAny(Comm.LocalCommUser.AwaitPredicate(lu => lu!=null),
                Comm.ServerConnectionStatus.AwaitPredicate(s => s == ConnectionStatusEnum.Closed));
            
            if (Comm.ServerConnectionStatus.Value == ConnectionStatusEnum.Closed) {
                return null;
            }
            return Comm.LocalCommUser.Value;
        }
        
        private void CommOnGenericMessageEvent(GenericMessage.Types.V1.Types.Category cat, string msg)
        {
            DebugOutput.Log($"Server Message '{cat}': {msg}");
        }
        
        /// <summary>
        /// Queued on journalLoadSequence, the same sequence the section handler uses, so the begin
        /// steps are queued ahead of the sections that follow it.
        /// </summary>
        private void CommOnBeginReceiveJournal(BeginReceiveFullJournal.Types.V1 e)
        {
            journalLoadSequence.Next(async () =>
           {
                // From here until the final section, incoming journal operations are buffered
                // instead of applied.
                loading = true;
                
                this.connectedRoom.Value = e.RoomMetadata;
                
                // Room metadata properties are created once, from the first begin message, and are
                // not rebuilt on later ones.
                if (roomMetadataProperties == null && Options.SetupRoomMetadataProperties) {
                    roomMetadataProperties = new RoomMetadataProperties(this.PropertiesRoot,e.RoomMetadata.V1,Environment.NotifySystem);
                }

                systemStatus.Value = new RoomSystemStatus
                { Status = RoomSystemStatusEnum.ProcessingInitialState };

                lifecycleHooks.ForEach(h=>h.OnJournalBeginningProcessing());

                LiveJournal.BeginReceivingJournalSections(e.SentTime?.ToDateTime());

                preloadedCachedJournalForAfterFirstRemovals = null;
                if (Environment.ServerContentManager?.JournalCache != null)
                {
                    // The cached journal is used only if one was requested and the server reports
                    // the same cache id; for example a request with ident X and a reply with
                    // JournalCacheId X loads the cache, while a reply with Y flushes it.
                    if (!string.IsNullOrWhiteSpace(CacheIncludedJournalRequestInfo.CacheIdent))
                    {
                        if (CacheIncludedJournalRequestInfo.CacheIdent == e.JournalCacheId)
                        {
                            // The cache read is done off the scheduler thread, and the handler
                            // returns to the scheduler thread before touching shared state.
                            await Scheduler.ToWorkerThread();
                            var loadedCachedJournalEntries = Environment.ServerContentManager.JournalCache.ReadJournalCache(journalCacheKey);
                            preloadedCachedJournalForAfterFirstRemovals = loadedCachedJournalEntries?.Entries?.ToList();
                            await Scheduler.ToSchedulerThread();
                        }
                        else
                        {
                            Environment.ServerContentManager.JournalCache.FlushCache(journalCacheKey);
                            // The cache will need to be recreated in the changed form. That should happen implicitly in CommOnContinueReceiveJournal
                        }
                    }

                    // Recomputed from the original request so appends and the final write use the
                    // same key even when InitializeConnection had no cache to look up.
                    journalCacheKey = Environment.ServerContentManager.JournalCache.GetCacheKeyForRoomAndFilter(sessionId,OriginalJournalRequestInfo);
                    // Kept for ConcludeAppendsToJournalCache after the last section.
                    writeCacheIdent = e.JournalCacheId;
                    writeCacheTimestamp = e.SentTime;
                }
            });
        }

        /// <summary>
        /// The task sequence into which both journal handlers queue their steps.
        /// </summary>
        private TaskSequence journalLoadSequence;
        /// <summary>
        /// True from the begin message until the final section has replayed the buffer.
        /// </summary>
        private bool loading = false;
        /// <summary>
        /// Operations that arrive while loading is true, replayed in arrival order at completion.
        /// </summary>
        private List<JournalEntry> buffered = new List<JournalEntry>();
        
        private void CommOnContinueReceiveJournal(ReceiveJournalSectionEvent e)
        {
           journalLoadSequence.Next(async () =>
           {
               try
               {
                   // A failed append voids the cache and clears journalCacheKey, so later sections
                   // and the final write skip caching for this load.
                   if (Environment.ServerContentManager?.JournalCache != null && !string.IsNullOrWhiteSpace(journalCacheKey))
                   {
                       try
                       {
                           Environment.ServerContentManager.JournalCache.NoteAppendToJournalCache(journalCacheKey, e.partialJournal, e.removals);
                       }
                       catch (Exception ex)
                       {
                           DebugOutput.Info($"RoomSystem: Failed to append journal cache due to {ex}. Cache voided.");
                           Environment.ServerContentManager.JournalCache.FlushCache(journalCacheKey);
                           journalCacheKey = null;
                       }
                   }

                   // Note: must occur after the cache has been updated by 'e'
                   if (e.removals != null && e.removals.Length > 0 &&preloadedCachedJournalForAfterFirstRemovals!=null)
                   {
                       Set<string> removals = new Set<string>(e.removals);
                       var removed = preloadedCachedJournalForAfterFirstRemovals.RemoveAll(je => removals.Contains(je.Id));
                       DebugOutput.Log($"RoomSystem removed {removed} entries given {e.removals.Length} cache invalidations.");
                   }
                   
                   // The preloaded cache is applied on the first section that has no removals or
                   // carries entries; a section with removals and no entries only prunes it, for
                   // example removals a and b with no entries drop a and b and defer loading to
                   // the next section.
                   if (((e.removals?.Length??0)==0 || (e.partialJournal?.Entries?.Count??0)>0) && preloadedCachedJournalForAfterFirstRemovals != null)
                   {
                       await LiveJournal.ReceiveJournalSectionWithAsyncBreaks(preloadedCachedJournalForAfterFirstRemovals);
                       preloadedCachedJournalForAfterFirstRemovals = null;
                       await Task.Delay(16); // Allow processing of the preloaded objects before we apply updates.
                   }

                   // Received entries are applied after the preloaded cache so they land on top of
                   // the cached state.
                   if ((e.partialJournal?.Entries?.Count??0)>0)
                   {
                       await LiveJournal.ReceiveJournalSectionWithAsyncBreaks(e.partialJournal);
                   }
               }
               catch(Exception ex)
               {
                   DebugOutput.Error($"Failure while processing journal: {ex}");
               }

               // Runs outside the try, so completion happens even when applying the section threw.
               if (e.isComplete)
               {
                   LiveJournal.ConcludeReceivingJournalSections();

                   // Live is set and hooks run before the buffered operations are replayed.
                   systemStatus.Value = new RoomSystemStatus { Status = RoomSystemStatusEnum.Live };

                   lifecycleHooks.ForEach(h=>h.OnJournalReceived());
                   
                   // Buffered entries go to the undo stack, note their server time and then go to
                   // the journal, the same order as the live path below. They are replayed only
                   // after the status is Live and the hooks have run.
                   foreach (var je in buffered)
                   {
                       UndoRedoStack.RecvOperation(je);
                       LiveJournal.NoteCurrentServerTimestamp(je.Time);
                       LiveJournal.RecvOperation(je);
                   }
                   buffered.Clear();

                   // Cleared only after the buffer is empty, so operations arriving during the
                   // replay are still buffered rather than interleaved.
                   loading = false;

                   // The cache write is finished on a thread pool task and is not awaited.
                   Task.Run(()=>
                   {
                       if (Environment.ServerContentManager?.JournalCache != null && !string.IsNullOrWhiteSpace(journalCacheKey))
                       {
                           Environment.ServerContentManager.JournalCache.ConcludeAppendsToJournalCache(journalCacheKey, writeCacheTimestamp, writeCacheIdent);
                       }
                   });
               }
           });

        }
        /// <summary>
        /// During the initial load operations are held back; afterwards each one goes to the undo
        /// stack, updates the server time and is applied to the journal.
        /// </summary>
        private void CommOnJournalOperationEvent(JournalEntry je)
        {
            if (loading)
            {
                buffered.Add(je);
            }
            else
            {
                UndoRedoStack.RecvOperation(je);
                LiveJournal.NoteCurrentServerTimestamp(je.Time);
                LiveJournal.RecvOperation(je);
            }
        }
        /// <summary>
        /// Transients are applied immediately, even while the initial journal is loading.
        /// </summary>
        private void CommOnTransientEvent(TransientEntry te)
        {
            LiveJournal.NoteCurrentServerTimestamp(te.Time);
            LiveJournal.RecvTransient(te);
        }
        private void CommOnJournalClearEvent()
        {
            LiveJournal.ClearAll();
        }
        /// <summary>
        /// A dead socket reports the fixed message "Communications Failure" through the same status
        /// and hooks as other errors.
        /// </summary>
        private void CommOnSocketDeadEvent()
        {
            systemStatus.Value = new RoomSystemStatus { Status = RoomSystemStatusEnum.Error, ErrorMessage = "Communications Failure" };
            lifecycleHooks.ForEach(h => h.OnError("Communications Failure"));
        }
        /// <summary>
        /// Error is sticky: Comm_StatusChange ignores all later connection changes once it is set.
        /// </summary>
        private void CommOnErrorEvent(string msg)
        {
            systemStatus.Value = new RoomSystemStatus { Status = RoomSystemStatusEnum.Error, ErrorMessage = msg };
            lifecycleHooks.ForEach(h => h.OnError(msg));
        }

        /// <summary>
        /// Maps connection states onto room status; Connected maps to ProcessingInitialState
        /// because the journal has yet to load, and any unlisted state leaves the status untouched.
        /// </summary>
        private void Comm_StatusChange(ConnectionStatusEnum cse)
        {
            if (systemStatus.Value.Status == RoomSystemStatusEnum.Error) return;

            switch (cse)
            {
                case ConnectionStatusEnum.Closed:
                    systemStatus.Value = new RoomSystemStatus {Status = RoomSystemStatusEnum.Closed};
                    lifecycleHooks.ForEach(h=>h.OnClosed());
                    break;
                case ConnectionStatusEnum.Connecting:
                    systemStatus.Value = new RoomSystemStatus { Status = RoomSystemStatusEnum.Connecting };
                    break;
                case ConnectionStatusEnum.Connected:
                    systemStatus.Value = new RoomSystemStatus { Status = RoomSystemStatusEnum.ProcessingInitialState };
                    lifecycleHooks.ForEach(h=>h.OnConnected());
                    break;
                case ConnectionStatusEnum.Reconnecting:
                    systemStatus.Value = new RoomSystemStatus { Status = RoomSystemStatusEnum.Reconnecting };
                    break;
            }
        }

        /// <summary>
        /// Hooks added later miss events already raised; nothing is replayed to them.
        /// </summary>
        public void RegisterLifecycleHook(IRoomSystemLifecycleHook hook)
        {
            lifecycleHooks.Add(hook);
        }
        /// <summary>
        /// Removes only the first matching registration.
        /// </summary>
        public void UnregisterLifecycleHook(IRoomSystemLifecycleHook hook)
        {
            lifecycleHooks.Remove(hook);
        }
        
        /// <summary>
        /// Created from the first begin-journal message when enabled, and disposed in Shutdown.
        /// </summary>
        private RoomMetadataProperties roomMetadataProperties;
        /// <summary>
        /// The caller's journal request, kept without cache fields, and used to derive cache keys.
        /// </summary>
        public JournalRequestInfo OriginalJournalRequestInfo; 
        /// <summary>
        /// The request actually sent, possibly with cached ident and time; the begin handler
        /// compares its ident with the server's cache id.
        /// </summary>
        public JournalRequestInfo CacheIncludedJournalRequestInfo; 
        /// <summary>
        /// Key of the journal cache for this room and filter; null or blank means no cache writes
        /// happen.
        /// </summary>
        public string journalCacheKey;
        /// <summary>
        /// Cached entries loaded at journal begin, pruned by removals and applied by the first
        /// suitable section, then set back to null.
        /// </summary>
        private List<JournalEntry> preloadedCachedJournalForAfterFirstRemovals;
        /// <summary>
        /// Server cache id and send time from the begin message, written to the cache when the
        /// journal completes.
        /// </summary>
        public string writeCacheIdent;
        public Google.Protobuf.WellKnownTypes.Timestamp writeCacheTimestamp;
        
        /// <summary>
        /// Tears down the subsystems first, then drops the event subscriptions and setting hooks so
        /// no handler runs during the final Comm.Shutdown.
        /// </summary>
        public void Shutdown()
        {
            PeerPropertiesSystem?.Dispose();
            PeerPropertiesSystem = null;
            userPropertiesSystem?.Shutdown();
            userPropertiesSystem = null;
            roomMetadataProperties?.Dispose();
            roomMetadataProperties = null;
            TranslationSystem?.Shutdown();
            
            ScriptSys.Shutdown();
            ObjectManager?.Dispose();
            
            Comm.ErrorEvent               -= CommOnErrorEvent;
            Comm.BeginReceiveJournalEvent -= CommOnBeginReceiveJournal;
            Comm.ContinueReceiveJournalEvent -= CommOnContinueReceiveJournal;
            Comm.JournalOperationEvent    -= CommOnJournalOperationEvent;
            Comm.TransientEvent           -= CommOnTransientEvent;
            Comm.JournalClearEvent        -= CommOnJournalClearEvent;
            Comm.GenericMessageEvent      -= CommOnGenericMessageEvent;
            Comm.SocketDeadEvent          -= CommOnSocketDeadEvent;
            
            hooks.ForEach(h => h.Dispose());
            hooks.Clear();

            Comm.Shutdown();
        }
    }
}
