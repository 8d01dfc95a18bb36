/*
 * Loads a script object's source from server content and starts it as a ScriptRunInstance. The
 * constructor sets "objecttype" to "script". Setup registers the manager in ScriptContentsSet by
 * absolute id. When script loading is enabled and a ServerContentManager exists, Setup fetches the
 * decrypted text, switches to the scheduler thread and runs the script with the object's metadata.
 * The source is either plain UTF-8 text or, for filenames ending in "hs", a zip package whose
 * package.json names the main file.
 */
using Velletra.Comm;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.StringProp;
using Velletra.Base.ProcessSys;
using Velletra.Base.Scheduler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Velletra.Comm.Comm.RestApi;
using Velletra.Base.Serialization;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentObjectTypeManagers
{
    public class ContentObjectScriptTypeManager : AContentObjectTypeManager
    {
        /// <summary>
        /// Null until a script has been set up, and reset to null on cancellation, on failure and
        /// in Dispose.
        /// </summary>
        private ScriptRunInstance runInstance;
        private INotifyDataObject ndo;
        /// <summary>
        /// The absolute id string of the property set, also handed to the run instance as its
        /// unique script id.
        /// </summary>
        private string scriptUniqueId;

        public ContentObjectScriptTypeManager(PropertySetManager container, RoomSystem rs) : base(container, rs)
        {
            ObjectProps.GetStringProperty("objecttype")
                .UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority, new StringGeneratorConst("script"));
        }

        public override async Task Setup(INotifyDataObject ndo, IProcessFeedback pf)
        {
            this.ndo = ndo;

            RoomSystem.ObjectManager.Objects.ScriptContentsSet[ObjectProps.AbsoluteId.ToString()] = this;

            if(RoomSystem.Options.LoadContentObjectsScripts)
                if (RoomSystem.Environment.ServerContentManager != null)
                {
                    // After this short pause a cancellation check runs, so a cancel issued in the
                    // meantime stops setup before any download starts.
                    await Task.Delay(50);
                    pf?.CancelToken.ThrowIfCancellationRequested();

                    scriptUniqueId = ObjectProps.AbsoluteId.ToString();

                    try
                    {
                        // May be null when no default asset exists or an hs package is rejected;
                        // that null is passed on to the run instance unchanged.
                        var scriptText = await LoadScriptText();
                        pf?.CancelToken.ThrowIfCancellationRequested();

                        // From here on, creating and running the script happens on the room
                        // scheduler's thread.
                        await RoomSystem.Scheduler.ToSchedulerThread();

                        runInstance = new ScriptRunInstance(scriptUniqueId);

                        // Missing metadata is replaced by a default NotifyScriptMetadata, which
                        // then supplies the module name and version.
                        runInstance.Setup(RoomSystem, ObjectProps, ndo.ScriptMetadata.Value ?? new NotifyScriptMetadata(), scriptText);

                        scriptText = null;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation shuts down any partly created instance and reports no
                        // error.
                        runInstance?.Shutdown();
                        runInstance = null;
                    }
                    catch (Exception ex)
                    {
                        runInstance?.Shutdown();
                        runInstance = null;
                        // Other failures are reported through pf's messages when pf is present,
                        // and they do not propagate to the caller.
                        pf?.Messages?.Error("Error while initializing script content: " + ex.Message, ex);
                    }
                }
        }

        private async Task<string> LoadScriptText()
        {
            // Only the asset under the default identifier is read.
            if (!ndo.Assets.TryGetValue(new ObjectAssetIdentifier(), out var src))
                return null;

            return await RoomSystem.Environment.ServerContentManager.GetAndDecryptObject<string>(ndo.ToUoiDeprecateMe(), src, async (uoi2, stream, len, pf) =>
            {
                var ms = await stream.GetStreamAsMemoryStreamAsyncOfLength(len, pf);
                // Rewinds the buffer so that both the unzip path and the plain-text path read from
                // the start.
                ms.Seek(0, SeekOrigin.Begin);

                string scriptText;

                // A filename ending in "hs", such as "game.hs", is treated as a zip package. Any
                // other name, or a missing filename, is read as plain text.
                if (ndo?.Filename?.EndsWith("hs") == true)
                {
                    Dictionary<string, MemoryStream> files = new Dictionary<string, MemoryStream>();
                    ZipHelper.UnZipToMemory(ms, files);

                    // Detect package.json
                    if (!files.ContainsKey("package.json"))
                    {
                        pf?.Messages?.Info("Holoscript hs package contains no package.json and will not be loaded.");
                        return null;
                    }

                    files["package.json"].Seek(0, SeekOrigin.Begin);
                    // The reader detects byte-order marks, uses a 1024-byte buffer and leaves the
                    // entry stream open.
                    var packageJsonTxt = await new StreamReader(files["package.json"], Encoding.UTF8, true, 1024, true).ReadToEndAsync();
                    var packageJson = JsonNode.Parse(packageJsonTxt);

                    // Accepts only a JSON object whose "main" value is a string, for example
                    // {"main":"index.js"}.
                    if (packageJson == null || packageJson.GetValueKind() != System.Text.Json.JsonValueKind.Object || packageJson["main"] == null || packageJson["main"].GetValueKind() != System.Text.Json.JsonValueKind.String)
                    {
                        pf?.Messages?.Info("Holoscript hs package package.json contains no string-valued 'main' field and will not be loaded.");
                        return null;
                    }

                    string mainFile = packageJson["main"].GetValue<string>();
                    // The lookup uses an exact key, so the path in "main" must match the entry
                    // name as ZipHelper stored it.
                    if (!files.ContainsKey(mainFile))
                    {
                        pf?.Messages?.Info("Holoscript hs package main entrypoint '" + mainFile + "' not found in package. Script will not be loaded.");
                        return null;
                    }

                    files[mainFile].Seek(0, SeekOrigin.Begin);
                    scriptText = await new StreamReader(files[mainFile], Encoding.UTF8, true, 1024, true).ReadToEndAsync();
                    
                }
                else
                {
                    scriptText = await new StreamReader(ms, Encoding.UTF8, true, 1024, true).ReadToEndAsync();
                }

                return scriptText;
            });
        }

        public override void Dispose()
        {
            // Unregisters the manager under the same key Setup used, then stops any running script
            // before base disposal.
            RoomSystem.ObjectManager.Objects.ScriptContentsSet.Remove(ObjectProps.AbsoluteId.ToString());

            runInstance?.Shutdown();
            runInstance = null;

            base.Dispose();
        }
    }
}
