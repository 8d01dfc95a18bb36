/*
 * Queues text-translation requests and sends them over a session connection, one ProcessTask per
 * request. Request drops empty target languages and texts that trim to "…" before queueing. The
 * task repeats those checks when it runs, and it also drops requests whose language no longer
 * matches the current target setting. Cancelled tasks return false; sent ones return true after a
 * short wait.
 */
using Velletra.Base.ProcessSys;
using Velletra.Base.Settings;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Prop;
using System.Threading.Tasks;

namespace Velletra.LiveRoomSystem.Systems
{
    public class TranslationRequestPipeline
    {
        private IReadonlySetting<string> targetLanguage;

        public ProcessPipeline<bool> TranslationPipeline { get; private set; }

        /// <summary>
        /// Exposes the pipeline's own incomplete-task setting directly, so observers see it change
        /// as tasks finish.
        /// </summary>
        public IReadonlySetting<int> RemainingRequests => TranslationPipeline.IncompleteTasks;

        /// <summary>
        /// Takes in a Target Langauge -> Returns a pipeline which is able to Request a Translation
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="targetLanguage"></param>
        public TranslationRequestPipeline(ISessionCommunication conn, IReadonlySetting<string> targetLanguage)
        {
            this.conn = conn;
            this.targetLanguage = targetLanguage;
            TranslationPipeline = new ProcessPipeline<bool>(1, true, "TranslationRequestor");
            TranslationPipeline.BeginIssuing();
        }

        public void Shutdown()
        {
            conn = null;
            TranslationPipeline.PauseIssuing();
        }

        private ISessionCommunication conn;

        public void Request(PropertyId forObjectId, string text, string toLanguage, ITranslationFinalizingOperation finalOp)
        {
            if (string.IsNullOrEmpty(toLanguage))
                return;

            if (text.Trim() == "…")
                return;

            var newTask = new ProcessTask<bool>("Translation (" + toLanguage + ")");

            newTask.Setup((pf) => DoTranslateRequest(forObjectId, text, toLanguage, finalOp, pf)
                    , new ProgressStep("Translation", "Requesting text translation"));

            newTask.GenerateHandle();
            TranslationPipeline.Enqueue(newTask);
        }

        private async Task<bool> DoTranslateRequest(PropertyId forObjectId, string text, string toLanguage, ITranslationFinalizingOperation finalOp, IProcessFeedback pf = null)
        {
            if (string.IsNullOrEmpty(toLanguage))
            {
                pf?.Messages?.Info($"Cancelling translation: No desired language was specified.");
                return false;
            }

            if (text.Trim() == "…")
            {
                pf?.Messages?.Info($"Cancelling translation: Message is too short.");
                return false;
            }

            // Example: a request is queued for "fr", then the target setting switches to "de"
            // before the task runs. This check fails and the task returns false without sending.
            if (toLanguage != targetLanguage.Value)
            {
                pf?.Messages?.Info($"Cancelling translation: Local language requested has changed.");
                return false;
            }

            var pb = new Comm.Comm.LiveTypes.RequestTranslation.Types.V1();
            pb.OriginalLanguage = "auto";
            pb.OriginalText = text;
            pb.DestinationLanguage = toLanguage;

            // The finalizing op is attached by its runtime type; only these three types are
            // carried, and any other finalOp is sent with none set.
            if (finalOp is OpText3dModifyLive text3dOp)
                pb.Text3DModificationOp = text3dOp.ToPb();
            else if (finalOp is OpText2dModifyLive text2dOp)
                pb.Text2DModificationOp = text2dOp.ToPb();
            else if (finalOp is OpPropertyUpdateLive opPropupdate)
                pb.PropertyUpdateOp = opPropupdate.ToPb();

            pf?.Messages?.Info($"Invoking translation of '{text}' to '{toLanguage}'.");
            conn.SendRequestTranslation(pb);

            // The 500 ms wait after sending keeps the task, and so RemainingRequests, from
            // dropping until it ends; no reply is awaited here.
            await Task.Delay(500);

            return true;
        }
    }
}
