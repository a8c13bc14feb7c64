/*
 * Keeps a collected sample as a label, an optional ScienceData and a count of units of the tank's
 * own Ore, closing the Ore flow while it holds or receives one. FixedUpdate either pumps the
 * sample into another tank or watches for the Ore falling below the recorded amount and drops the
 * sample. A move starts in TransferSampleOut with the part picker; OnMoveDismiss reserves the
 * chosen tank; StepTransit moves Ore each physics tick; CompleteTransit hands label, amount and
 * data over and clears this tank, while AbortTransit returns what was delivered. BeginStudy,
 * ConsumeForStudy and EndStudy let a lab draw the Ore down without it counting as a loss. The
 * persistent transit fields let ResumeTransitAfterLoad settle an interrupted move.
 */
using System;
using System.Collections.Generic;
using KSP.Localization;
using UnityEngine;

namespace SimpleSampleScience
{
    /// <summary>
    /// Holds a sample as the Ore in one tank. The tank's Ore flow is closed while it holds a sample.
    /// The sample can be pumped into another sample tank, reviewed, or sent to a lab for study.
    /// It is lost if something else drains the Ore.
    /// </summary>
    public class ModuleSampleTank : PartModule
    {
        #region State

        /// <summary>
        /// Looked up by name through the Ore property; everywhere below a null result is treated as
        /// a part with no Ore, and the method returns or aborts.
        /// </summary>
        public const string OreName = "Ore";

        /// <summary>
        /// Units of the tank's Ore that belong to the sample, checked against the tank's actual Ore
        /// every tick with a 0.000001 tolerance.
        /// </summary>
        [KSPField(isPersistant = true)] public double sampleAmount;
        [KSPField] public double sampleSize = 75;
        /// <summary>
        /// Seconds to fill a target tank's whole capacity; the pump rate scales with the target's
        /// size, not the sample's.
        /// </summary>
        [KSPField] public double pumpSeconds = 20;

        /// <summary>True when this tank sealed a sample (closed its Ore valves).</summary>
        [KSPField(isPersistant = true)] public bool restoreFlowOnClear;

        /// <summary>Analysis removes samples from tanks itself; this guards clearing.</summary>
        [KSPField(isPersistant = true)] public bool studying;

        /// <summary>Persistent id of a tank this tank is pumping its sample into.</summary>
        [KSPField(isPersistant = true)] public uint transitTargetId;

        /// <summary>Units already delivered during an active transit (persistent across save).</summary>
        [KSPField(isPersistant = true)] public double transitMoved;

        private ModuleSampleTank transitTarget;   // resolved from transitTargetId, never saved directly
        private bool receiving;                   // reserved as a transit target

        /// <summary>
        /// An empty label means no sample; HasSample requires it to be non-empty.
        /// </summary>
        [KSPField(isPersistant = true)] public string sampleLabel = string.Empty;

        /// <summary>Science data riding with the sample.</summary>
        private ScienceData sampleData;

        [KSPField(guiActive = false, guiName = "#SSS_Tank_Field")]
        public string sampleStatus = string.Empty;

        /// <summary>
        /// While studying, the amount may already be zero yet the sample still counts, so the lab
        /// can finish with it.
        /// </summary>
        public bool HasSample => !string.IsNullOrEmpty(sampleLabel) && (sampleAmount > 0 || studying);
        /// <summary>
        /// Checking transitTargetId as well covers a saved transit whose target has not been
        /// resolved yet.
        /// </summary>
        public bool Busy => transitTarget != null || receiving || transitTargetId != 0 || studying;
        public ScienceData SampleData => sampleData;
        public string Label => sampleLabel;

        private PartResource Ore => part.Resources[OreName];

        /// <summary>Exposes this tank's Ore to other modules.</summary>
        public PartResource OreResource => Ore;
        #endregion

        #region Persistence & lifecycle

        /// <summary>
        /// KSPFields load on their own; only the ScienceData child node is rebuilt here, and a
        /// missing node leaves no data.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            ConfigNode d = node.GetNode("ScienceData");
            sampleData = d != null ? new ScienceData(d) : null;
        }

        public override void OnSave(ConfigNode node)
        {
            if (sampleData != null) sampleData.Save(node.AddNode("ScienceData"));
        }

        /// <summary>
        /// Resuming runs before RefreshUI so the menu already shows the settled state after a
        /// reload.
        /// </summary>
        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            GameEvents.onPartResourceFlowStateChange.Add(OnFlowStateChange);
            if (transitTargetId != 0) ResumeTransitAfterLoad();
            RefreshUI();
        }

        public void OnDestroy()
        {
            GameEvents.onPartResourceFlowStateChange.Remove(OnFlowStateChange);
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            if (transitTarget != null)
            {
                // The summed Ore of both tanks stays constant while pumping.
                StepTransit(TimeWarp.fixedDeltaTime);
                return;
            }
            // Something else spent this tank's Ore: the sample is gone.
            if (HasSample && !receiving && !studying)
            {
                PartResource r = Ore;
                // Example: sampleAmount 75 with 74.9 Ore left in the tank counts as lost; tiny
                // rounding differences do not.
                if (r == null || r.amount < sampleAmount - 0.000001) LoseSample();
            }
        }
        #endregion

        #region Acceptance & sealing

        /// <summary>Any idle sample tank without a sample and with room accepts a sample.</summary>
        public bool CanAccept(double size, out string reasonKey)
        {
            // Checks run in order and the first failure sets the reason key; example: max 100,
            // holding 30, size 75 leaves room 70, so the key is NoSpace.
            reasonKey = null;
            PartResource r = Ore;
            if (r == null) { reasonKey = "#SSS_Why_NoOreTank"; return false; }
            if (HasSample)           { reasonKey = "#SSS_Why_HasSample"; return false; }
            if (Busy)                { reasonKey = "#SSS_Why_Busy"; return false; }
            if (r.maxAmount - r.amount < size - 0.000001) { reasonKey = "#SSS_Why_NoSpace"; return false; }
            return true;
        }

        /// <summary>
        /// Sealing before any Ore arrives keeps the delivered units from flowing away during the
        /// pump.
        /// </summary>
        public void BeginReceiving()
        {
            receiving = true;
            Seal();
            RefreshUI();
        }

        /// <summary>
        /// Only an aborted transit unseals; on completion the tank stays closed because it now
        /// holds the sample.
        /// </summary>
        public void EndReceiving(bool unseal)
        {
            receiving = false;
            if (unseal) Unseal();
            RefreshUI();
        }

        public void SetSample(string label, double amount, ScienceData data)
        {
            sampleLabel = label;
            sampleAmount = amount;
            sampleData = data;
            // Points the data at this part's flightID, so it follows the tank that currently holds
            // it.
            if (sampleData != null) sampleData.container = part.flightID;
            Seal();
            RefreshUI();
        }

        public void ClearSample()
        {
            sampleLabel = string.Empty;
            sampleAmount = 0;
            sampleData = null;
            studying = false;
            Unseal();
            RefreshUI();
        }

        /// <summary>The sample is gone: tell the player and clear the tank.</summary>
        private void LoseSample()
        {
            Post("#SSS_Tank_Lost", 5, sampleLabel);
            ClearSample();
        }

        /// <summary>Close this tank's Ore flow so nothing passive drains the sample.</summary>
        private void Seal()
        {
            PartResource r = Ore;
            // The flag is set only when this call actually closed an open valve, so a valve the
            // player had already closed stays closed after ClearSample.
            if (r == null || !r.flowState) return;
            restoreFlowOnClear = true;
            r.flowState = false;
        }

        /// <summary>Reopen only if this tank closed it.</summary>
        private void Unseal()
        {
            PartResource r = Ore;
            if (r == null || !restoreFlowOnClear) return;
            restoreFlowOnClear = false;
            r.flowState = true;
        }

        /// <summary>The Ore flow of a sealed tank was reopened: drop the seal and tell the player.</summary>
        private void OnFlowStateChange(GameEvents.HostedFromToAction<PartResource, bool> data)
        {
            // Only flow changes of this part's own Ore matter; other parts and resources are
            // ignored.
            if (data.host == null || data.host.part != part || data.host.resourceName != OreName) return;
            if (data.to && HasSample)
            {
                restoreFlowOnClear = false;   // the player's choice now wins; don't fight it at clear time
                Post("#SSS_Tank_Unsealed", 5, sampleAmount.ToString("0"));
            }
        }
        #endregion

        #region Study: the Ore is consumed at the lab

        /// <summary>Marks the sample as under study.</summary>
        public void BeginStudy()
        {
            studying = true;
            RefreshUI();
        }

        /// <summary>Draw Ore from the sample for analysis. Returns units taken.</summary>
        public double ConsumeForStudy(double want)
        {
            PartResource r = Ore;
            if (r == null) return 0;
            // Takes the smallest of request, sample and tank Ore; example: want 10, sample 4, tank
            // 6 gives 4.
            double take = Math.Min(want, Math.Min(sampleAmount, r.amount));
            r.amount -= take;
            sampleAmount -= take;
            // Snaps residues below 0.000001 to zero so EndStudy sees an empty sample and clears
            // it.
            if (sampleAmount < 0.000001) sampleAmount = 0;
            return take;
        }

        public void EndStudy(bool completed)
        {
            studying = false;
            // An unfinished study that still has Ore keeps the sample in the tank.
            if (completed || sampleAmount <= 0) ClearSample(); else RefreshUI();
        }
        #endregion

        #region Right-click: review and move

        [KSPEvent(guiActive = false, guiName = "#SSS_Tank_Review")]
        public void ReviewSample()
        {
            if (sampleData == null || studying) return;
            ExperimentResultDialogPage page = new ExperimentResultDialogPage(
                part, sampleData, sampleData.baseTransmitValue, sampleData.transmitBonus,
                false, string.Empty, false,
                new ScienceLabSearch(vessel, sampleData),
                OnDialogDiscard, OnDialogKeep, OnDialogTransmit,
                OnDialogSendToLab);
            KSP.UI.Screens.Flight.Dialogs.ExperimentsResultDialog.DisplayResult(page);
        }

        // Discard clears the tank, Keep leaves the sample where it is, and a sample cannot be transmitted.
        private void OnDialogDiscard(ScienceData data) { Post("#SSS_Tank_Discarded", 4, sampleLabel); ClearSample(); }
        private void OnDialogKeep(ScienceData data)    { }
        private void OnDialogTransmit(ScienceData data){ Post("#SSS_Tank_NoTransmit", 5); }

        private void OnDialogSendToLab(ScienceData data)
        {
            // Subjects recorded in SampleRegistry are refused before any lab is searched for.
            if (SampleRegistry.IsStudied(data.subjectID))
            {
                Post("#SSS_Study_AlreadyStudied", 5);
                return;
            }
            string why;
            ModuleSampleStudy lab = ModuleSampleStudy.FindAvailable(vessel, data, out why);
            if (lab == null)
            {
                if (why != null) Post(why, 4);
                else new ScienceLabSearch(vessel, data).PostErrorToScreen();
                return;
            }
            lab.Begin(this);
        }

        [KSPEvent(guiActive = false, guiName = "#SSS_Tank_TransferOut")]
        public void TransferSampleOut()
        {
            if (!HasSample || Busy) return;
            ControlTypes required = UIPartActionResourceTransfer.transferRequiresFullControl
                ? ControlTypes.TWEAKABLES_FULLONLY
                : ControlTypes.TWEAKABLES_ANYCONTROL;
            // Follows the same control-lock rule as stock resource transfer.
            if (!InputLockManager.IsUnlocked(required)) return;

            // Create returns null while another picker is open; then no callback follows and
            // nothing changes here.
            SampleTransfer.Create(part, this, sampleAmount, OnMoveDismiss);
        }

        private void OnMoveDismiss(PartItemTransfer.DismissAction action, Part target)
        {
            // Only a completed pick on a real part starts a transit, and CanAccept is asked again
            // because the target may have changed while picking.
            if (action != PartItemTransfer.DismissAction.ItemMoved || target == null) return;
            ModuleSampleTank dest = target.FindModuleImplementing<ModuleSampleTank>();
            string why;
            if (dest == null || !dest.CanAccept(sampleAmount, out why)) return;

            transitTarget = dest;
            // The persistentId is saved so ResumeTransitAfterLoad can find the target after a
            // reload.
            transitTargetId = target.persistentId;
            transitMoved = 0;
            dest.BeginReceiving();
            RefreshUI();
        }

        /// <summary>
        /// Pump part of the sample into the target tank, limited by the pump rate, the Ore left here
        /// and the room there. Completes when the whole sample has moved; aborts when nothing can move.
        /// </summary>
        private void StepTransit(double dt)
        {
            ModuleSampleTank dest = transitTarget;
            if (dest == null || dest.part == null || dest.vessel != vessel)
            {
                AbortTransit();
                return;
            }
            PartResource mine = Ore;
            PartResource theirs = dest.Ore;
            if (mine == null || theirs == null) { AbortTransit(); return; }

            // Example: target capacity 100, pumpSeconds 20, dt 0.02 gives at most 0.1 units this
            // tick.
            double cap = theirs.maxAmount / pumpSeconds * dt;
            double planned = Math.Min(cap, sampleAmount - transitMoved);
            planned = Math.Min(planned, mine.amount);
            planned = Math.Min(planned, theirs.maxAmount - theirs.amount);
            if (planned > 0)
            {
                // The same planned amount is added there and removed here, so no Ore is created or
                // lost.
                dest.part.TransferResource(theirs, planned, part);
                part.TransferResource(mine, -planned, dest.part);
                transitMoved += planned;
            }

            // Completes within 0.000001 of the full amount; otherwise a tick that moved nothing
            // ends the transit.
            if (transitMoved >= sampleAmount - 0.000001) CompleteTransit();
            else if (planned <= 0) AbortTransit();   // source ran dry or the target filled mid-transfer
        }

        private void CompleteTransit()
        {
            ModuleSampleTank dest = transitTarget;
            dest.EndReceiving(false);        // stays sealed: it now holds the sample
            dest.SetSample(sampleLabel, sampleAmount, sampleData);
            string destName = dest.part.partInfo.title;
            ClearTransit();
            ClearSample();                   // source reopens only if it was the one sealed
            Post("#SSS_Tank_Moved", 5, destName);
        }

        /// <summary>Move whatever was delivered back to this tank.</summary>
        private void AbortTransit()
        {
            ModuleSampleTank dest = transitTarget;
            PartResource mine = Ore;
            if (dest != null && dest.part != null && dest.Ore != null && mine != null)
            {
                // Returns only what the target still holds, capped by this tank's remaining room.
                double back = Math.Min(transitMoved, dest.Ore.amount);
                dest.Ore.amount -= back;
                mine.amount = Math.Min(mine.maxAmount, mine.amount + back);
                // Passing true reopens the target's valve if its own Seal had closed it.
                dest.EndReceiving(true);
            }
            ClearTransit();
            Post("#SSS_Tank_Aborted", 3);
            RefreshUI();
        }

        private void ClearTransit()
        {
            transitTarget = null;
            transitTargetId = 0;
            transitMoved = 0;
        }

        /// <summary>After a reload, finishes an interrupted transit, or returns the delivered Ore if the target is gone.</summary>
        private void ResumeTransitAfterLoad()
        {
            // Finds the target by persistentId among this vessel's parts; a missing vessel or part
            // leads to the refund path.
            Part destPart = vessel != null ? vessel.parts.Find(p => p.persistentId == transitTargetId) : null;
            ModuleSampleTank dest = destPart != null ? destPart.FindModuleImplementing<ModuleSampleTank>() : null;
            PartResource mine = Ore;
            if (dest != null && dest.Ore != null && mine != null)
            {
                // Delivers the rest in one step; example: sample 75, moved 30, 45 here gives 45,
                // clipped to the target's free room.
                double more = Math.Min(sampleAmount - transitMoved, mine.amount);
                more = Math.Min(more, dest.Ore.maxAmount - dest.Ore.amount);
                mine.amount -= more;
                dest.Ore.amount += more;
                transitTarget = dest;
                // Restores the reservation so CompleteTransit ends it like a live transit.
                dest.receiving = true;
                CompleteTransit();
            }
            else
            {
                // Target gone: the delivered units come back to this tank, capped at its capacity.
                if (mine != null) mine.amount = Math.Min(mine.maxAmount, mine.amount + transitMoved);
                ClearTransit();
            }
        }
        #endregion

        #region UI

        public void RefreshUI()
        {
            // Status text priority: transit first, then studying, then plain sample.
            bool inTransit = transitTarget != null || receiving;
            Fields["sampleStatus"].guiActive = HasSample || inTransit;

            if (inTransit) sampleStatus = Localizer.Format("#SSS_Tank_InTransit");
            else if (studying) sampleStatus = Localizer.Format("#SSS_Tank_Studying", sampleLabel);
            else if (HasSample) sampleStatus = Localizer.Format("#SSS_Tank_Status", sampleLabel, sampleAmount.ToString("0"));

            // Both menu entries stay hidden while a transit or study is running.
            Events["TransferSampleOut"].guiActive = HasSample && !Busy;
            Events["ReviewSample"].guiActive = sampleData != null && !Busy;
            MonoUtilities.RefreshPartContextWindow(part);
        }

        private static void Post(string key, float seconds, params object[] args)
        {
            ScreenMessages.PostScreenMessage(Localizer.Format(key, args), seconds, ScreenMessageStyle.UPPER_CENTER);
        }

        public override string GetModuleDisplayName() => Localizer.Format("#SSS_Tank_ModuleName");
        #endregion
    }
}
