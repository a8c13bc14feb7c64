/*
 * Collects an ore sample from the ground under a landed vessel or from an attached asteroid and
 * pours it into a chosen sample tank at a fixed rate, then turns it into science data stored with
 * that tank. Taking a sample first validates the site and freezes it into persistent fields, then
 * opens a tank picker whose callback starts the cycle. FixedUpdate then rechecks conditions, draws
 * power and deposits ore each physics tick until the sample is full (Finish) or something fails
 * (Abort). Only the tank's persistentId is saved, so after a reload the tank is looked up again on
 * the first tick.
 */
using System;
using System.Collections.Generic;
using KSP.Localization;
using UnityEngine;

namespace SimpleSampleScience
{
    public class ModuleSampleDrill : PartModule, IAnimatedModule
    {
        private const string EcName = "ElectricCharge";
        private const int TerrainLayerMask = 1 << 15;
        /// <summary>
        /// Compared against vessel.horizontalSrfSpeed for ground sampling; anything faster stops or
        /// refuses the cycle.
        /// </summary>
        private const double MaxSrfSpeed = 10.0;

        #region Configurable fields

        [KSPField]
        public double sampleSize = 75.0;            // units per sample

        [KSPField]
        public double sampleSeconds = 15.0;         // nominal time to collect one sample

        // The drill's EC requirement while collecting. -1 means "derive from the part's
        // drill converter inputs".
        [KSPField]
        public double ecPerSecond = -1.0;

        #endregion

        #region Persistent session state

        [KSPField(isPersistant = true)]
        public bool sampling;

        /// <summary>
        /// persistentId of the receiving tank's part; 0 while idle.
        /// </summary>
        [KSPField(isPersistant = true)]
        public uint targetId;

        /// <summary>
        /// Ore already moved into the tank this cycle; the cycle finishes once it reaches
        /// sampleSize.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double deposited;

        // The site is frozen when the cycle starts: the vessel may wander while drilling,
        // and the finished sample must keep the biome it was collected in.
        [KSPField(isPersistant = true)]
        public string siteExperiment = string.Empty;

        [KSPField(isPersistant = true)]
        public string siteBody = string.Empty;

        [KSPField(isPersistant = true)]
        public string siteBiome = string.Empty;

        [KSPField(isPersistant = true)]
        public string siteBiomeDisplay = string.Empty;

        [KSPField(isPersistant = true)]
        public string siteLabel = string.Empty;

        [KSPField(isPersistant = true)]
        public bool siteIsAsteroid;

        [KSPField(isPersistant = true)]
        public int siteSituation;

        [KSPField(guiActive = false, guiName = "#SSS_Drill_Field")]
        public string drillStatus = string.Empty;

        #endregion

        private ModuleResourceHarvester harvester;
        private bool hasAsteroidDrill;
        private ModuleAnimationGroup animGroup;
        private Transform impactTransform;
        private ModuleSampleTank target;

        private ModuleAsteroid asteroidCache;
        private int asteroidCachePartCount = -1;

        // animGroup is null when the part has no deploy animation at all: treat as deployed.
        private bool Deployed => animGroup == null || animGroup.isDeployed;

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;

            List<ModuleResourceHarvester> harvesters = part.FindModulesImplementing<ModuleResourceHarvester>();
            for (int i = 0; i < harvesters.Count; i++)
            {
                if (harvesters[i].HarvesterType == HarvestTypes.Planetary && harvesters[i].ResourceName == ModuleSampleTank.OreName)
                {
                    harvester = harvesters[i];
                    break;
                }
            }
            hasAsteroidDrill = part.FindModuleImplementing<ModuleAsteroidDrill>() != null;
            animGroup = part.FindModuleImplementing<ModuleAnimationGroup>();
            if (harvester != null && !string.IsNullOrEmpty(harvester.ImpactTransform))
                impactTransform = part.FindModelTransform(harvester.ImpactTransform);
            // A negative setting is replaced by the EC input ratio of the part's drill; if none is
            // found this becomes 0 and FixedUpdate then draws no power at all.
            if (ecPerSecond < 0) ecPerSecond = DrillEcRatio();
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || !sampling) return;

            // The tank reference is not saved, so after loading only targetId survives; it is
            // resolved here and BeginReceiving is called again so the tank is back in its
            // receiving state.
            if (target == null)
            {
                Part p = vessel.parts.Find(x => x.persistentId == targetId);
                target = p != null ? p.FindModuleImplementing<ModuleSampleTank>() : null;
                if (target == null) { Abort("#SSS_Drill_Interrupted"); return; }
                target.BeginReceiving();
            }
            // The tank's part being gone or now on another vessel (for example after decoupling)
            // ends the cycle.
            if (target.part == null || target.vessel != vessel) { Abort("#SSS_Drill_Interrupted"); return; }

            string reason;
            // Uses the frozen siteIsAsteroid, so a cycle started on an asteroid keeps checking
            // asteroid rules even if the vessel also counts as landed.
            if (!CheckConditions(siteIsAsteroid, out reason)) { Abort(reason); return; }

            double dt = TimeWarp.fixedDeltaTime;
            if (ecPerSecond > 0.0)
            {
                double want = ecPerSecond * dt;
                double got = part.RequestResource(EcName, want);
                // A 0.1% shortfall is tolerated for rounding; any larger shortfall aborts the
                // cycle.
                if (got < want * 0.999) { Abort("#SSS_Drill_NoPower"); return; }
            }

            PartResource tank = target.OreResource;
            // Example: 75 / 15 = 5 units/s; at dt 0.02 s that asks 0.1 units, clamped to what is
            // still missing from the sample and to the tank's free space.
            double ask = (sampleSize / sampleSeconds) * dt;
            ask = Math.Min(ask, sampleSize - deposited);
            ask = Math.Min(ask, tank.maxAmount - tank.amount);
            // Reaching zero here means the tank filled up before the sample was complete.
            if (ask <= 0) { Abort("#SSS_Drill_Interrupted"); return; }

            tank.amount += ask;
            deposited += ask;
            // The small tolerance keeps floating-point accumulation from leaving a tiny remainder
            // that would never be asked for.
            if (deposited >= sampleSize - 1e-6) Finish();
        }

        public override void OnUpdate()
        {
            // Only a cheap landed-or-asteroid check for showing the button; the full rules run in
            // TakeSample.
            bool ready = vessel.Landed || AttachedAsteroid() != null;
            Events["TakeSample"].guiActive = !sampling && Deployed && ready;
            Events["StopSample"].guiActive = sampling;
            Fields["drillStatus"].guiActive = sampling;
            if (sampling)
                drillStatus = Localizer.Format("#SSS_Drill_Progress", (deposited / sampleSize * 100.0).ToString("0"));
        }

        #region Actions

        [KSPEvent(guiActive = false, guiName = "#SSS_Drill_Take")]
        public void TakeSample()
        {
            if (sampling) return;
            string reason;
            // Fills the site fields before the picker opens; they matter only once a cycle
            // actually starts.
            if (!ResolveSite(out reason)) { Post(reason, 3f); return; }

            ScienceSubject subject = SampleScience.GetSubject(siteExperiment, (ExperimentSituations)siteSituation,
                siteBody, siteBiome, siteBiomeDisplay);
            // Refuses subjects the registry already marks as studied, so the same site is not
            // drilled twice.
            if (subject != null && SampleRegistry.IsStudied(subject.id))
            { Post("#SSS_Drill_AlreadyStudied", 4f); return; }

            SampleTransfer.Create(part, null, sampleSize, OnTargetChosen);
        }

        [KSPEvent(guiActive = false, guiName = "#SSS_Drill_Stop")]
        public void StopSample()
        {
            if (sampling) Abort("#SSS_Drill_Stopped");
        }

        private void OnTargetChosen(PartItemTransfer.DismissAction action, Part p)
        {
            // Any dismissal other than a completed move, or one with no part, cancels silently.
            if (action != PartItemTransfer.DismissAction.ItemMoved || p == null) return;
            ModuleSampleTank t = p.FindModuleImplementing<ModuleSampleTank>();
            string reason;
            if (t == null || !t.CanAccept(sampleSize, out reason)) return;

            // Conditions could change while the dialog was open.
            if (!CheckConditions(siteIsAsteroid, out reason)) { Post(reason, 3f); return; }

            target = t;
            targetId = p.persistentId;
            deposited = 0.0;
            sampling = true;
            t.BeginReceiving();
            // BeginReceiving runs only after every check passed, so a refused tank is never put
            // into receiving state.
            Post("#SSS_Drill_Started", 3f, p.partInfo.title);
        }

        /// <summary>
        /// Order matters: the tank leaves receiving state and gets its sample and data before
        /// ClearCycle nulls target, and the tank's title is read before that for the message.
        /// </summary>
        private void Finish()
        {
            ModuleSampleTank t = target;
            t.EndReceiving(false);
            ScienceSubject subject = SampleScience.GetSubject(siteExperiment, (ExperimentSituations)siteSituation,
                siteBody, siteBiome, siteBiomeDisplay);
            ScienceData data = SampleScience.CreateData(subject, siteExperiment, t.part);
            t.SetSample(siteLabel, sampleSize, data);
            string name = t.part.partInfo.title;
            ClearCycle();

            Post("#SSS_Drill_Taken", 5f, name);
            // Without science data there is nothing to announce or review; the ore and label are
            // still stored.
            if (data == null) return;
            GameEvents.OnExperimentDeployed.Fire(data);
            if (vessel == FlightGlobals.ActiveVessel) t.ReviewSample();
        }

        private void Abort(string reasonKey)
        {
            // The tank is told to end receiving only if its part still exists.
            if (target != null && target.part != null) target.EndReceiving(true);
            ClearCycle();
            Post(reasonKey, 4f);
        }

        private void ClearCycle()
        {
            sampling = false;
            target = null;
            targetId = 0;
            deposited = 0.0;
        }

        #endregion

        #region Conditions

        /// <summary>
        /// An attached asteroid takes priority: if one is found the site is the asteroid even while
        /// the vessel is landed.
        /// </summary>
        private bool ResolveSite(out string reasonKey)
        {
            ModuleAsteroid asteroid = AttachedAsteroid();
            bool ground = asteroid == null;
            if (!CheckConditions(!ground, out reasonKey)) return false;

            CelestialBody body = vessel.mainBody;
            siteIsAsteroid = !ground;
            siteBody = body.name;
            if (ground)
            {
                siteExperiment = SampleScience.SurfaceExperimentId;
                siteSituation = (int)ExperimentSituations.SrfLanded;
                siteBiome = ScienceUtil.GetExperimentBiome(body, vessel.latitude, vessel.longitude);
                siteBiomeDisplay = ScienceUtil.GetBiomedisplayName(body, siteBiome);
                siteLabel = Localizer.Format("#SSS_Label_Surface", body.displayName.LocalizeRemoveGender(), siteBiomeDisplay);
            }
            else
            {
                siteExperiment = SampleScience.AsteroidExperimentId;
                siteSituation = (int)ScienceUtil.GetExperimentSituation(vessel);
                // Each asteroid becomes its own subject through its seed, e.g. seed 1234 gives the
                // biome "Ast1234".
                siteBiome = "Ast" + asteroid.seed;
                siteBiomeDisplay = AsteroidDisplayName(asteroid);
                siteLabel = Localizer.Format("#SSS_Label_Asteroid", siteBiomeDisplay);
            }
            return true;
        }

        /// <summary>
        /// Returns the first failing rule's localisation key; for the ground the order is drill
        /// present, landed, slow enough, ground in reach, ore present.
        /// </summary>
        private bool CheckConditions(bool asteroid, out string reasonKey)
        {
            reasonKey = null;
            if (vessel == null) { reasonKey = "#SSS_Drill_Interrupted"; return false; }
            if (!Deployed) { reasonKey = "#SSS_Drill_NeedDeployed"; return false; }

            if (asteroid)
            {
                if (!hasAsteroidDrill) { reasonKey = "#SSS_Drill_NoAsteroidDrill"; return false; }
                ModuleAsteroid asteroidModule = AttachedAsteroid();
                if (asteroidModule == null) { reasonKey = "#SSS_Drill_NoAsteroid"; return false; }
                if (!AsteroidHasOre(asteroidModule)) { reasonKey = "#SSS_Drill_AsteroidNoOre"; return false; }
            }
            else
            {
                if (harvester == null) { reasonKey = "#SSS_Drill_NoDrill"; return false; }
                if (!vessel.Landed) { reasonKey = "#SSS_Drill_NeedLanded"; return false; }
                if (vessel.horizontalSrfSpeed > MaxSrfSpeed) { reasonKey = "#SSS_Drill_Moving"; return false; }

                // The raycast runs only when the vessel is unpacked and the drill has an impact
                // transform; otherwise only the other ground checks apply.
                if (!vessel.packed && impactTransform != null)
                {
                    Ray ray = new Ray(impactTransform.position, impactTransform.forward);
                    if (!Physics.Raycast(ray, out RaycastHit hit, harvester.ImpactRange, TerrainLayerMask))
                    { reasonKey = "#SSS_Drill_NoGround"; return false; }
                }

                AbundanceRequest request = new AbundanceRequest
                {
                    Altitude = vessel.altitude,
                    BodyId = vessel.mainBody.flightGlobalsIndex,
                    CheckForLock = false,
                    Latitude = vessel.latitude,
                    Longitude = vessel.longitude,
                    ResourceType = HarvestTypes.Planetary,
                    ResourceName = ModuleSampleTank.OreName
                };
                float abundance = ResourceMap.Instance.GetAbundance(request);
                // Ore must be present and at least the stock drill's harvest threshold at the
                // vessel's position.
                if (abundance < 1e-9f || abundance < harvester.HarvestThreshold)
                { reasonKey = "#SSS_Drill_NoOre"; return false; }
            }
            return true;
        }

        /// <summary>
        /// The lookup is cached and redone only when the vessel's part count changes.
        /// </summary>
        private ModuleAsteroid AttachedAsteroid()
        {
            if (vessel == null) return null;
            int count = vessel.parts.Count;
            if (count != asteroidCachePartCount)
            {
                asteroidCachePartCount = count;
                asteroidCache = vessel.FindPartModuleImplementing<ModuleAsteroid>();
            }
            return asteroidCache;
        }

        private static bool AsteroidHasOre(ModuleAsteroid asteroid)
        {
            List<ModuleAsteroidResource> resources = asteroid.part.FindModulesImplementing<ModuleAsteroidResource>();
            for (int i = 0; i < resources.Count; i++)
                if (resources[i].resourceName == ModuleSampleTank.OreName && resources[i].abundance > 0f) return true;
            return false;
        }

        private static string AsteroidDisplayName(ModuleAsteroid asteroid)
        {
            // Unnamed asteroids fall back to "#" plus their seed.
            return !string.IsNullOrEmpty(asteroid.AsteroidName) ? asteroid.AsteroidName : "#" + asteroid.seed;
        }

        #endregion

        private double DrillEcRatio()
        {
            // Returns the EC input ratio of the first drill module listing one, or 0 if none does.
            List<BaseDrill> drills = part.FindModulesImplementing<BaseDrill>();
            for (int i = 0; i < drills.Count; i++)
            {
                List<ResourceRatio> inputs = drills[i].inputList;
                if (inputs == null) continue;
                for (int k = 0; k < inputs.Count; k++)
                    if (inputs[k].ResourceName == EcName) return inputs[k].Ratio;
            }
            return 0.0;
        }

        #region IAnimatedModule

        /// <summary>
        /// The deploy animation cannot enable or disable this module; it only asks whether a cycle
        /// is running.
        /// </summary>
        public void EnableModule() { }
        public void DisableModule() { }
        public bool ModuleIsActive() => sampling;

        public bool IsSituationValid() => vessel != null && (vessel.Landed || AttachedAsteroid() != null);

        #endregion

        private static void Post(string key, float seconds, params object[] args)
        {
            ScreenMessages.PostScreenMessage(Localizer.Format(key, args), seconds, ScreenMessageStyle.UPPER_LEFT);
        }

        public override string GetModuleDisplayName() => Localizer.Format("#SSS_Drill_ModuleName");
    }
}
