/*
 * Shared helpers around the two experiment ids: building subjects and data, and pricing data in a
 * lab. SampleRegistry is a scenario that keeps studied subject ids in one static set loaded from
 * and saved to the game, so study can be refused twice for the same subject. SampleTransfer is the
 * stock part picker narrowed to other sample tanks, using each tank's CanAccept to decide which
 * parts are offered.
 */
using System;
using System.Collections.Generic;
using KSP.Localization;
using UnityEngine;

namespace SimpleSampleScience
{
    public static class SampleScience
    {
        #region IDs
        public const string SurfaceExperimentId = "sss_coreSample";
        public const string AsteroidExperimentId = "sss_asteroidSample";

        public static ScienceSubject GetSubject(string experimentId, ExperimentSituations situation, string bodyName, string biome, string biomeDisplay)
        {
            // Returns null before R&D exists, or when the experiment or body name is unknown.
            if (ResearchAndDevelopment.Instance == null) return null;
            ScienceExperiment exp = ResearchAndDevelopment.GetExperiment(experimentId);
            CelestialBody body = FlightGlobals.GetBodyByName(bodyName);
            if (exp == null || body == null) return null;
            return ResearchAndDevelopment.GetExperimentSubject(exp, situation, body, biome, biomeDisplay);
        }

        public static ScienceData CreateData(ScienceSubject subject, string experimentId, Part host)
        {
            if (subject == null) return null;
            ScienceExperiment exp = ResearchAndDevelopment.GetExperiment(experimentId);
            if (exp == null) return null;
            // Data amount is baseValue times dataScale, with no transmit value, tied to the host
            // part's flightID.
            return new ScienceData(exp.baseValue * exp.dataScale, 0f, 0f, subject.id, subject.title, false, host.flightID);
        }
        #endregion

        #region Valuation

        /// <summary>
        /// Science a lab on this vessel would give for the data: the surface bonus while landed, the
        /// context bonus when the subject belongs to the body the vessel is at, and the homeworld
        /// multiplier on the home body's surface.
        /// </summary>
        public static float LabValue(ModuleScienceLab lab, ScienceData data)
        {
            ScienceSubject subject = ResearchAndDevelopment.GetSubjectByID(data.subjectID);
            if (subject == null || lab == null || lab.vessel == null) return 0f;

            float value = ResearchAndDevelopment.GetReferenceDataValue(data.dataAmount, subject)
                          * HighLogic.CurrentGame.Parameters.Career.ScienceGainMultiplier;

            Vessel v = lab.vessel;
            bool grounded = v.Landed || v.Splashed;
            if (v.Landed) value *= 1f + lab.SurfaceBonus;
            // A substring match of the body name in the subject id decides the context bonus.
            if (data.subjectID.Contains(v.mainBody.bodyName)) value *= 1f + lab.ContextBonus;
            // Example: reference value 10, multiplier 1, landed, SurfaceBonus 0.1, ContextBonus
            // 0.25 gives 10 × 1.1 × 1.25 = 13.75, rounded to 14; splashed gets only the homeworld
            // step.
            if (grounded && v.mainBody == FlightGlobals.GetHomeBody()) value *= lab.homeworldMultiplier;
            return (float)Math.Round(value);
        }
        #endregion
    }

    /// <summary>
    /// What has been studied, so the same subject is not sent for study twice.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
    public class SampleRegistry : ScenarioModule
    {
        /// <summary>
        /// Static, so every scenario instance shares it; OnLoad clears it first so one save's list
        /// does not carry into another.
        /// </summary>
        private static readonly HashSet<string> studied = new HashSet<string>();

        public static bool IsStudied(string subjectId)
        {
            // Null or empty ids are never studied and never recorded.
            return !string.IsNullOrEmpty(subjectId) && studied.Contains(subjectId);
        }

        public static void MarkStudied(string subjectId)
        {
            if (!string.IsNullOrEmpty(subjectId)) studied.Add(subjectId);
        }

        public override void OnLoad(ConfigNode node)
        {
            studied.Clear();
            foreach (string id in node.GetValues("studied")) studied.Add(id);
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (string id in studied) node.AddValue("studied", id);
        }
    }

    /// <summary>
    /// The part pick for moving a sample to another sample tank.
    /// </summary>
    public class SampleTransfer : PartItemTransfer
    {
        private ModuleSampleTank sourceTank;
        private double size;

        public static SampleTransfer Create(Part src, ModuleSampleTank sourceTank, double size, Callback<DismissAction, Part> onDismiss)
        {
            // Only one part picker may exist at a time; a second request posts a message and
            // returns null.
            if (PartItemTransfer.Instance != null)
            {
                ScreenMessages.PostScreenMessage(Localizer.Format("#SSS_Transfer_Busy"), 3f, ScreenMessageStyle.UPPER_CENTER);
                return null;
            }
            SampleTransfer transfer = new GameObject("SSS Sample Transfer").AddComponent<SampleTransfer>();
            transfer.sourceTank = sourceTank;
            transfer.size = size;
            transfer.Setup(src, "#SSS_Transfer_ItemType", Localizer.Format("#SSS_Transfer_ItemName"), "#SSS_Transfer_SemiValid", onDismiss);
            return transfer;
        }

        private static ModuleSampleTank Tank(Part p) => p.FindModuleImplementing<ModuleSampleTank>();

        protected override bool IsValidPart(Part p)
        {
            ModuleSampleTank tank = Tank(p);
            string why;
            // Valid means a different tank that can take the sample now; semi-valid is any other
            // tank.
            return tank != null && tank != sourceTank && tank.CanAccept(size, out why);
        }

        protected override bool IsSemiValidPart(Part p)
        {
            ModuleSampleTank tank = Tank(p);
            return tank != null && tank != sourceTank;
        }

        /// <summary>Explain why a semi-valid tank cannot take the sample instead of ignoring the click.</summary>
        protected override void OnSemiValidPartSelect(Part p)
        {
            ModuleSampleTank tank = Tank(p);
            string why = null;
            // Checks again at click time, passing the click on if the tank can accept after all.
            if (tank != null && tank.CanAccept(size, out why))
            {
                OnPartSelect(p);
            }
            else
            {
                // Shows the tank's reason key, or the default semi-valid text, with the size as
                // the argument.
                ScreenMessages.PostScreenMessage(Localizer.Format(why ?? semiValidMessage, size.ToString("0")), scMsgWarning);
            }
        }

        protected override void AfterPartsFound()
        {
            if (validParts.Count == 0) ScreenMessages.PostScreenMessage(Localizer.Format("#SSS_Transfer_NoTanks"), scMsgWarning);
        }
    }
}
