/*
 * Runs a stored sample through the part's science lab as a resource converter, turning the sample
 * into lab data over time. A sample tank is assigned by Begin, which saves the tank's id, its
 * starting amount and the total lab value the study should yield; FindAvailable picks a suitable
 * free study module on the vessel. Each converter tick PrepareRecipe gates on assignment, tank,
 * crewed lab and storage room, and PostProcess consumes sample in proportion to the realised time
 * factor while feeding lab data. When the tank runs dry, Complete adds the remaining value,
 * records the subject in the lab and the registry and clears the assignment.
 */
using System;
using System.Collections.Generic;
using KSP.Localization;
using UnityEngine;

namespace SimpleSampleScience
{
    public class ModuleSampleStudy : BaseConverter
    {
        [KSPField]
        public double studySeconds = 300.0;             // nominal full-sample study time

        [KSPField]
        public double labValueMultiplier = 1.0;         // scales the lab value of a sample

        // false: the whole value lands only on completion
        [KSPField]
        public bool feedDuringStudy = true;

        #region Persistent session state

        /// <summary>
        /// persistentId of the assigned tank's part; 0 means no assignment.
        /// </summary>
        [KSPField(isPersistant = true)]
        public uint tankId;

        [KSPField(isPersistant = true)]
        public double sampleAtStart;

        [KSPField(isPersistant = true)]
        public double labValueTotal;

        /// <summary>
        /// Lab data already credited, capped at labValueTotal.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double dataAdded;

        [KSPField(guiActive = false, guiName = "#SSS_Study_Field")]
        public string studyStatus = string.Empty;

        #endregion

        private ModuleScienceLab lab;
        private ModuleSampleTank tank;
        private ConversionRecipe recipe;

        public ModuleScienceLab Lab
        {
            get
            {
                if (lab == null) lab = part.FindModuleImplementing<ModuleScienceLab>();
                return lab;
            }
        }

        public bool HasAssignment => tankId != 0;

        // Labs already holding an assignment are skipped; if no lab is found and any was
        // busy, the reason reports it.
        public static ModuleSampleStudy FindAvailable(Vessel v, ScienceData data, out string reasonKey)
        {
            reasonKey = null;
            bool busy = false;
            List<ModuleSampleStudy> studies = v.FindPartModulesImplementing<ModuleSampleStudy>();
            for (int i = 0; i < studies.Count; i++)
            {
                ModuleSampleStudy c = studies[i];
                ModuleScienceLab l = c.Lab;
                if (l == null) continue;
                if (c.HasAssignment) { busy = true; continue; }
                // Writes the lab value onto the shared data object for each candidate examined, so
                // after the loop it holds the last candidate's value.
                data.labValue = (float)(SampleScience.LabValue(l, data) * c.labValueMultiplier);
                if (l.IsOperational() && !l.processingData && !l.ExperimentData.Contains(data.subjectID)
                    && data.labValue + l.dataStored <= l.dataStorage)
                    return c;
            }
            if (busy) reasonKey = "#SSS_Study_LabBusy";
            return null;
        }

        public void Begin(ModuleSampleTank sampleTank)
        {
            tank = sampleTank;
            tankId = sampleTank.part.persistentId;
            sampleAtStart = sampleTank.sampleAmount;
            dataAdded = 0.0;
            ScienceData data = sampleTank.SampleData;
            // Example: 60 of 75 units left gives 0.8, so a lab value of 10 with multiplier 1
            // yields labValueTotal 8; a zero sampleSize counts as a full sample.
            double fraction = sampleTank.sampleSize > 0.0 ? Math.Min(1.0, sampleTank.sampleAmount / sampleTank.sampleSize) : 1.0;
            labValueTotal = data != null ? SampleScience.LabValue(Lab, data) * labValueMultiplier * fraction : 0.0;
            sampleTank.BeginStudy();
            StartResourceConverter();
            Post("#SSS_Study_Started", 4f, sampleTank.Label);
        }

        #region Events and UI

        [KSPEvent(guiActive = false, guiName = "#SSS_Study_Abandon")]
        public void AbandonStudy()
        {
            if (ResolveTank()) tank.EndStudy(false);
            StopResourceConverter();
            ClearAssignment();
            Post("#SSS_Study_Abandoned", 4f);
        }

        private bool ResolveTank()
        {
            if (tank != null && tank.part != null) return true;
            tank = null;
            if (!HasAssignment || vessel == null) return false;
            Part p = vessel.parts.Find(x => x.persistentId == tankId);
            tank = p != null ? p.FindModuleImplementing<ModuleSampleTank>() : null;
            return tank != null;
        }

        private void ClearAssignment()
        {
            tank = null;
            tankId = 0;
            sampleAtStart = 0.0;
            labValueTotal = 0.0;
            dataAdded = 0.0;
        }

        #endregion

        #region Conversion

        protected override ConversionRecipe PrepareRecipe(double deltaTime)
        {
            if (!IsActivated) return null;
            if (!HasAssignment) { status = Localizer.Format("#SSS_Study_NoSample"); StopResourceConverter(); return null; }
            if (!ResolveTank()) { status = Localizer.Format("#SSS_Study_NotConnected"); return null; }

            ModuleScienceLab l = Lab;
            if (l == null || !l.IsOperational()) { status = Localizer.Format("#SSS_Study_NeedCrew"); return null; }

            // When feeding during the study, 0.01 of free storage is enough; otherwise the lab
            // needs room for the whole remaining value before any time passes.
            double roomNeeded = feedDuringStudy ? 0.01 : labValueTotal - dataAdded;
            if (labValueTotal > 0.0 && l.dataStored + roomNeeded > l.dataStorage)
            { status = Localizer.Format("#SSS_Study_LabFull"); return null; }

            // Built once from the configured inputs and reused for every tick.
            if (recipe == null)
            {
                recipe = new ConversionRecipe();
                recipe.Inputs.AddRange(inputList);
            }
            return recipe;
        }

        // Sample consumption is driven by the realised time factor rather than the
        // nominal ratios.
        protected override void PostProcess(ConverterResults result, double deltaTime)
        {
            base.PostProcess(result, deltaTime);
            if (tank == null || result.TimeFactor <= 0.0 || studySeconds <= 0.0 || sampleAtStart <= 0.0) return;

            // Example: 75 units over 300 s consumes 0.25 units per unit of time factor, and each
            // unit consumed credits labValueTotal / 75 of data.
            double consumed = tank.ConsumeForStudy(sampleAtStart / studySeconds * result.TimeFactor);
            if (feedDuringStudy && consumed > 0.0)
                AddData(labValueTotal * consumed / sampleAtStart);
            // Completion depends only on the tank running dry, not on how much data was credited.
            if (tank.sampleAmount <= 1e-6) Complete();
        }

        private void AddData(double amount)
        {
            ModuleScienceLab l = Lab;
            if (l == null || labValueTotal <= 0.0) return;
            // Data that does not fit in the lab is not credited; dataAdded only grows by what was
            // actually stored.
            amount = Math.Min(amount, labValueTotal - dataAdded);
            amount = Math.Min(amount, l.dataStorage - l.dataStored);
            if (amount <= 0.0) return;
            l.dataStored += (float)amount;
            dataAdded += amount;
        }

        private void Complete()
        {
            // Flushes any value not yet credited, which is all of it when feedDuringStudy is
            // false.
            AddData(labValueTotal - dataAdded);
            ScienceData data = tank.SampleData;
            if (data != null)
            {
                ModuleScienceLab l = Lab;
                if (l != null && !l.ExperimentData.Contains(data.subjectID))
                    l.ExperimentData.Add(data.subjectID);
                SampleRegistry.MarkStudied(data.subjectID);
            }
            // Captured before ClearAssignment resets it, for the completion message.
            double added = dataAdded;
            tank.EndStudy(true);
            StopResourceConverter();
            ClearAssignment();
            Post("#SSS_Study_Complete", 5f, added.ToString("0.0"));
        }

        #endregion

        public override bool IsSituationValid() => true;

        public override void OnUpdate()
        {
            base.OnUpdate();
            // Keeps the stock start action hidden until a study has been assigned.
            if (!HasAssignment) Events["StartResourceConverter"].active = false;
            Events["AbandonStudy"].guiActive = HasAssignment;
            Fields["studyStatus"].guiActive = HasAssignment;
            // Example: 25 units left of 75 shows 67% done.
            if (HasAssignment && tank != null && sampleAtStart > 0.0)
                studyStatus = Localizer.Format("#SSS_Study_Progress",
                    (100.0 * (1.0 - tank.sampleAmount / sampleAtStart)).ToString("0"),
                    dataAdded.ToString("0.0"), labValueTotal.ToString("0.0"));
        }

        public override string GetInfo() => Localizer.Format("#SSS_Study_Info", (studySeconds / 60.0).ToString("0.#"));

        public override string GetModuleDisplayName() => Localizer.Format("#SSS_Study_ModuleName");

        private static void Post(string key, float seconds, params object[] args)
        {
            ScreenMessages.PostScreenMessage(Localizer.Format(key, args), seconds, ScreenMessageStyle.UPPER_LEFT);
        }
    }
}
