/*
 * Lets several players use one crafting controller at once on the server by keeping a Session per
 * player and swapping it into the controller's private fields around each call. Begin and Handle
 * run the controller's own code inside Run, which saves the shared state, installs the session's,
 * runs the action, copies the outcome back into the session and restores the shared state. After
 * each step Send serializes that session's view of the controller to the player's connection, and
 * OnClientMessage applies it on the client. FixedUpdate ends sessions whose player disconnected,
 * lost its body or moved out of range.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BriviTo.CoolerMultiplayer {
    /// <summary>
    /// One player's private copy of crafting state; the fields mirror the controller members that
    /// Run swaps in and out.
    /// </summary>
    internal sealed class Session {
        public CharacterMaster master;
        public NetworkConnection conn;
        /// <summary>
        /// Checked after each handled message; when set, Handle ends the session instead of sending
        /// state.
        /// </summary>
        public bool endRequested;
        public PickupIndex[] ingredients;
        public PickupPickerController.Option[] options;
        public object possibleRecipes;
        public object bestFitRecipe;
        public PickupIndex result;
        public int amountToDrop;
    }

    internal sealed class Sessions : MonoBehaviour {
        public CraftingController cc;
        public NetworkUIPromptController ui;
        private readonly List<Session> list = new List<Session>(4);

        /// <summary>
        /// The reflected members below must all resolve, as Ready checks, because Run and Send use
        /// them without null checks.
        /// </summary>
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly FieldInfo fIngredients = typeof(CraftingController).GetField("_ingredients", Inst);
        private static readonly FieldInfo fPossible = typeof(CraftingController).GetField("_possibleRecipes", Inst);
        private static readonly FieldInfo fBestFit = typeof(CraftingController).GetField("<bestFitRecipe>k__BackingField", Inst);
        private static readonly FieldInfo fResult = typeof(CraftingController).GetField("result", Inst);
        private static readonly FieldInfo fAmount = typeof(CraftingController).GetField("amountToDrop", Inst);
        private static readonly FieldInfo fPanel = typeof(CraftingController).GetField("panelController", Inst);
        private static readonly FieldInfo fPanelInstance = typeof(PickupPickerController).GetField("panelInstanceController", Inst);
        private static readonly FieldInfo fParticipant = typeof(NetworkUIPromptController).GetField("_currentParticipantMaster", Inst);
        private static readonly MethodInfo mOnIngredientsChanged = typeof(CraftingController).GetMethod("OnIngredientsChanged", Inst);
        private static readonly MethodInfo mSetParticipantId = typeof(NetworkUIPromptController).GetMethod("SetParticipantMasterId", Inst);

        /// <summary>
        /// Message type stamped on every message Send writes.
        /// </summary>
        public const short MsgType = 21813;
        /// <summary>
        /// Second byte of each message; Begin and State carry serialized controller state, End
        /// carries nothing more.
        /// </summary>
        private const byte KindBegin = 0, KindState = 1, KindEnd = 2;
        internal static bool Ready { get { return fIngredients != null && fPossible != null && fBestFit != null && fResult != null && fAmount != null && fPanel != null && fPanelInstance != null && fParticipant != null && mOnIngredientsChanged != null && mSetParticipantId != null && fDirtyBits != null; } }

        /// <summary>set while a session is being driven through the component's own code.</summary>
        internal static Session swapping;

        /// <summary>
        /// The component is added disabled, so FixedUpdate stays off until Begin adds a session.
        /// </summary>
        public static Sessions Get(CraftingController cc) {
            var s = cc.GetComponent<Sessions>();
            if (s) return s;
            s = cc.gameObject.AddComponent<Sessions>();
            s.cc = cc;
            s.ui = cc.GetComponent<NetworkUIPromptController>();
            s.enabled = false;
            return s;
        }

        /// <summary>
        /// Linear search returning the first session for this master; Begin does not reject
        /// duplicates.
        /// </summary>
        public Session Find(CharacterMaster master) {
            for (int i = 0; i < list.Count; i++) if (list[i].master == master) return list[i];
            return null;
        }

        public Session Find(NetworkConnection conn) {
            for (int i = 0; i < list.Count; i++) if (list[i].conn == conn) return list[i];
            return null;
        }

        internal static CharacterMaster MasterOf(Interactor activator) {
            if (!activator) return null;
            var body = activator.GetComponent<CharacterBody>();
            return body ? body.master : null;
        }

        internal static NetworkUser UserOf(CharacterMaster master) {
            if (!master) return null;
            var pcmc = master.playerCharacterMasterController;
            return pcmc ? pcmc.networkUser : null;
        }

        /// <summary>
        /// Starts with ingredientCount empty slots (a negative count gives none) and no options,
        /// then runs the controller's begin callback and option setup with this session swapped in,
        /// so their results land in the session.
        /// </summary>
        public void Begin(CharacterMaster master, NetworkConnection conn, Interactor activator) {
            var s = new Session { master = master, conn = conn, result = PickupIndex.none };
            s.ingredients = new PickupIndex[Mathf.Max(0, cc.ingredientCount)];
            for (int i = 0; i < s.ingredients.Length; i++) s.ingredients[i] = PickupIndex.none;
            s.options = new PickupPickerController.Option[0];
            Run(s, delegate {
                if (cc.onServerInteractionBegin != null) cc.onServerInteractionBegin.Invoke(activator);
                // Options come from the activator unless the begin callback already filled them.
                if (cc.options == null || cc.options.Length == 0) cc.SetOptionsFromInteractor(activator);
                mOnIngredientsChanged.Invoke(cc, null);
            });
            list.Add(s);
            enabled = true;
            Send(s, KindBegin);
        }

        /// <summary>
        /// The prompt's own client-message handler does the work on this session's state;
        /// afterwards the player gets either an End or a fresh State message.
        /// </summary>
        public void Handle(Session s, NetworkReader reader) {
            var handler = ui.messageFromClientHandler;
            if (handler != null) Run(s, () => handler(reader));
            if (s.endRequested) End(s); else Send(s, KindState);
        }

        /// <summary>
        /// Removing the last session disables the component and stops FixedUpdate; a disconnected
        /// player is sent no End message.
        /// </summary>
        public void End(Session s) {
            list.Remove(s);
            if (list.Count == 0) enabled = false;
            if (s.conn != null && s.conn.isConnected) Send(s, KindEnd);
        }

        private void FixedUpdate() {
            // Distance is compared squared: a cutoff of 10 gives 100, so an aim origin 11 units
            // away (121) ends the session.
            float far = cc.cutoffDistance, r2 = far * far;
            Vector3 pos = transform.position;
            // Walks backwards because End removes entries from the list.
            for (int i = list.Count - 1; i >= 0; i--) {
                var s = list[i];
                var body = s.master ? s.master.GetBody() : null;
                bool ok = body && s.conn != null && s.conn.isConnected;
                // The range check applies only when the body has an input bank.
                if (ok && body.inputBank && (body.inputBank.aimOrigin - pos).sqrMagnitude > r2) ok = false;
                if (!ok) End(s);
            }
        }

        private void OnDisable() {
            if (list.Count == 0) return;
            // Copied first because End mutates the list during the loop.
            var all = list.ToArray();
            for (int i = 0; i < all.Length; i++) End(all[i]);
        }

        private void Run(Session s, Action action) {
            var oldIngredients = fIngredients.GetValue(cc);
            var oldPossible = fPossible.GetValue(cc);
            var oldBestFit = fBestFit.GetValue(cc);
            var oldResult = fResult.GetValue(cc);
            var oldAmount = fAmount.GetValue(cc);
            var oldPanel = fPanel.GetValue(cc);
            var oldPanelInstance = fPanelInstance.GetValue(cc);
            var oldParticipant = fParticipant.GetValue(ui);
            var oldOptions = cc.options;

            // Panel references are cleared while the action runs and restored afterwards.
            fIngredients.SetValue(cc, s.ingredients);
            cc.options = s.options;
            fPossible.SetValue(cc, s.possibleRecipes);
            fBestFit.SetValue(cc, s.bestFitRecipe);
            fResult.SetValue(cc, s.result);
            fAmount.SetValue(cc, s.amountToDrop);
            fPanel.SetValue(cc, null);
            fPanelInstance.SetValue(cc, null);
            fParticipant.SetValue(ui, s.master);

            swapping = s;
            // The finally block clears swapping and restores the shared state even when the action
            // throws.
            try { action(); }
            finally {
                swapping = null;
                var ingredients = (PickupIndex[])fIngredients.GetValue(cc);
                // Copies are kept so the session shares no array with the controller; a null array
                // keeps the previous ingredients and null options become an empty array.
                s.ingredients = ingredients != null ? (PickupIndex[])ingredients.Clone() : s.ingredients;
                s.options = cc.options != null ? (PickupPickerController.Option[])cc.options.Clone() : new PickupPickerController.Option[0];
                s.possibleRecipes = fPossible.GetValue(cc);
                s.bestFitRecipe = fBestFit.GetValue(cc);
                s.result = (PickupIndex)fResult.GetValue(cc);
                s.amountToDrop = (int)fAmount.GetValue(cc);
                fIngredients.SetValue(cc, oldIngredients);
                cc.options = oldOptions;
                fPossible.SetValue(cc, oldPossible);
                fBestFit.SetValue(cc, oldBestFit);
                fResult.SetValue(cc, oldResult);
                fAmount.SetValue(cc, oldAmount);
                fPanel.SetValue(cc, oldPanel);
                fPanelInstance.SetValue(cc, oldPanelInstance);
                fParticipant.SetValue(ui, oldParticipant);
            }
        }

        /// <summary>
        /// Layout is header, station object, kind byte, the master's netId for Begin only, then the
        /// controller state serialized inside Run so it reflects this session; OnClientMessage
        /// reads in the same order. Sessions without a connection are sent nothing.
        /// </summary>
        private void Send(Session s, byte kind) {
            if (s.conn == null) return;
            var w = new NetworkWriter();
            w.StartMessage(MsgType);
            w.Write(gameObject);
            w.Write(kind);
            if (kind != KindEnd) {
                if (kind == KindBegin) w.Write(s.master.networkIdentity.netId);
                var inner = new NetworkWriter();
                Run(s, () => cc.OnSerialize(inner, true));
                w.WriteBytesAndSize(inner.AsArray(), inner.Position);
            }
            w.FinishMessage();
            s.conn.SendWriter(w, 0);
        }

        internal static void OnClientMessage(NetworkMessage netMsg) {
            // Skipped whenever a server is active in this process.
            if (NetworkServer.active) return;
            var r = netMsg.reader;
            var go = r.ReadGameObject();
            byte kind = r.ReadByte();
            if (!go) return;
            var cc = go.GetComponent<CraftingController>();
            var ui = go.GetComponent<NetworkUIPromptController>();
            if (!cc || !ui) return;
            switch (kind) {
                case KindBegin:
                    var id = r.ReadNetworkId();
                    var state = r.ReadBytesAndSize();
                    // Apply requires currentParticipantMaster, so the participant id is set before
                    // the state is applied.
                    mSetParticipantId.Invoke(ui, new object[] { id });
                    Apply(cc, ui, state);
                    break;
                case KindState:
                    Apply(cc, ui, r.ReadBytesAndSize());
                    break;
                case KindEnd:
                    mSetParticipantId.Invoke(ui, new object[] { NetworkInstanceId.Invalid });
                    break;
            }
        }

        private static void Apply(CraftingController cc, NetworkUIPromptController ui, byte[] state) {
            if (state == null || !ui.currentParticipantMaster) return;
            // Read as initial state, matching the initialState true that Send serializes with.
            cc.OnDeserialize(new NetworkReader(state), true);
        }

        /// <summary>
        /// Leaves only AvailableDirtyBit set in the controller's sync-var dirty mask: 6 becomes 2
        /// and 4 becomes 0, while 2 or 0 return unchanged.
        /// </summary>
        internal static void MaskBroadcast(CraftingController cc) {
            uint orig = (uint)fDirtyBits.GetValue(cc);
            uint keep = orig & AvailableDirtyBit;
            if (orig == keep) return;
            cc.ClearAllDirtyBits();
            if (keep != 0) cc.SetDirtyBit(keep);
        }

        private static readonly FieldInfo fDirtyBits = typeof(NetworkBehaviour).GetField("m_SyncVarDirtyBits", Inst);
        private const uint AvailableDirtyBit = 2;
    }
}
