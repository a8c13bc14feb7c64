/*
 * Stand-in for the host game's stock part modules that the mod reads or extends: the resource
 * converter (each physics tick while activated: PrepareRecipe, draw the inputs from the vessel,
 * PostProcess with the time the inputs covered), drills, the deploy animation, asteroids and the
 * science lab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public struct ResourceRatio
{
    public string ResourceName;
    public double Ratio;
    public ResourceRatio(string name, double ratio) { ResourceName = name; Ratio = ratio; }
}

public class ConversionRecipe
{
    /// <summary>
    /// Inputs only, whereas the game's recipe also carries outputs and requirements.
    /// </summary>
    public List<ResourceRatio> Inputs = new List<ResourceRatio>();
}

public class ConverterResults
{
    public double TimeFactor;
}

public class BaseConverter : PartModule
{
    [KSPField(isPersistant = true)]
    public bool IsActivated;

    [KSPField(guiActive = true, guiName = "Status")]
    public string status = string.Empty;

    public List<ResourceRatio> inputList = new List<ResourceRatio>();

    public override void OnLoad(ConfigNode node)
    {
        ConfigNode[] inputs = node.GetNodes("INPUT_RESOURCE");
        if (inputs.Length == 0) return;
        inputList.Clear();
        foreach (ConfigNode n in inputs)
            inputList.Add(new ResourceRatio(n.GetValue("ResourceName"), double.Parse(n.GetValue("Ratio"), CultureInfo.InvariantCulture)));
    }

    [KSPEvent(guiActive = true, guiName = "Start")]
    public void StartResourceConverter() => IsActivated = true;

    [KSPEvent(guiActive = true, guiName = "Stop")]
    public void StopResourceConverter() => IsActivated = false;

    protected virtual ConversionRecipe PrepareRecipe(double deltaTime) => null;
    protected virtual void PostProcess(ConverterResults result, double deltaTime) { }
    public virtual bool IsSituationValid() => true;

    public override void OnUpdate()
    {
        Events["StartResourceConverter"].active = !IsActivated;
        Events["StopResourceConverter"].active = IsActivated;
    }

    /// <summary>
    /// Draws the recipe's inputs and nothing more; the game's converter also adds the outputs to
    /// the vessel.
    /// </summary>
    public void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || !IsActivated) return;
        double dt = TimeWarp.fixedDeltaTime;
        ConversionRecipe recipe = PrepareRecipe(dt);
        if (recipe == null) return;
        // The share of the tick that the scarcest input covers.
        double share = 1.0;
        foreach (ResourceRatio r in recipe.Inputs)
        {
            double want = r.Ratio * dt, have = 0.0;
            foreach (PartResource res in part.FlowingResources(r.ResourceName)) have += res.amount;
            if (want > 0.0) share = Math.Min(share, have / want);
        }
        foreach (ResourceRatio r in recipe.Inputs) part.RequestResource(r.ResourceName, r.Ratio * dt * share);
        PostProcess(new ConverterResults { TimeFactor = dt * share }, dt);
    }
}

public class BaseDrill : BaseConverter
{
    [KSPField] public string ImpactTransform = string.Empty;
    [KSPField] public float ImpactRange = 2f;
}

public class ModuleResourceHarvester : BaseDrill
{
    [KSPField] public HarvestTypes HarvesterType = HarvestTypes.Planetary;
    [KSPField] public string ResourceName = string.Empty;
    [KSPField] public float HarvestThreshold;
}

public class ModuleAsteroidDrill : BaseDrill { }

public class ModuleAnimationGroup : PartModule
{
    [KSPField(isPersistant = true)]
    public bool isDeployed;

    [KSPEvent(guiActive = true, guiName = "Deploy")]
    public void DeployModule() => isDeployed = true;

    [KSPEvent(guiActive = true, guiName = "Retract")]
    public void RetractModule() => isDeployed = false;

    public override void OnUpdate()
    {
        Events["DeployModule"].guiActive = !isDeployed;
        Events["RetractModule"].guiActive = isDeployed;
    }
}

public class ModuleAsteroid : PartModule
{
    [KSPField(isPersistant = true)] public int seed;
    [KSPField(isPersistant = true)] public string AsteroidName = string.Empty;
}

public class ModuleAsteroidResource : PartModule
{
    [KSPField] public string resourceName = string.Empty;
    [KSPField(isPersistant = true)] public float abundance;
}

public class ModuleScienceLab : PartModule
{
    [KSPField(isPersistant = true, guiActive = true, guiName = "Data")] public float dataStored;
    [KSPField] public float dataStorage = 750f;
    [KSPField(isPersistant = true)] public bool processingData;
    [KSPField] public int crewsRequired = 1;
    [KSPField] public float SurfaceBonus = 0.1f;
    [KSPField] public float ContextBonus = 0.25f;
    [KSPField] public float homeworldMultiplier = 0.1f;

    public List<string> ExperimentData = new List<string>();

    /// <summary>Operational while the part holds at least the required crew.</summary>
    public bool IsOperational() => part.protoModuleCrewCount >= crewsRequired;

    public override void OnLoad(ConfigNode node)
    {
        ExperimentData.Clear();
        ConfigNode data = node.GetNode("ExperimentIDs");
        if (data != null) ExperimentData.AddRange(data.GetValues("id"));
    }

    public override void OnSave(ConfigNode node)
    {
        ConfigNode data = node.AddNode("ExperimentIDs");
        foreach (string id in ExperimentData) data.AddValue("id", id);
    }
}
