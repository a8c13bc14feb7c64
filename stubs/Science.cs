/*
 * Stand-in for the host game's bodies, biomes, ore abundance and science: experiments from
 * EXPERIMENT_DEFINITION nodes, subjects built from experiment, body, situation and biome, data
 * values, and science data saved to config nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KSP.Localization;

public class CBAttributeMapSO
{
    public class MapAttribute
    {
        public string name;
        public string displayname;
        /// <summary>Stand-in map: the biome covers latitudes from here up to the next biome's.</summary>
        public double minLatitude = -90.0;
    }

    public MapAttribute[] Attributes = new MapAttribute[0];

    public MapAttribute GetAtt(double latitude, double longitude)
    {
        MapAttribute best = null;
        foreach (MapAttribute a in Attributes)
            if (a.minLatitude <= latitude && (best == null || a.minLatitude > best.minLatitude)) best = a;
        return best;
    }
}

public class CelestialBody
{
    public string name;
    public string displayName;
    public bool hasSolidSurface = true;
    public bool isHomeWorld;
    public int flightGlobalsIndex;
    public double spaceHighAltitude = 250000.0;
    public CBAttributeMapSO BiomeMap;
    public string bodyName => name;
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static Vessel ActiveVessel;
    public static CelestialBody GetBodyByName(string name) => Bodies.Find(b => b.name == name);
    public static CelestialBody GetHomeBody() => Bodies.Find(b => b.isHomeWorld);
}

[Flags]
public enum ExperimentSituations { SrfLanded = 1, SrfSplashed = 2, FlyingLow = 4, FlyingHigh = 8, InSpaceLow = 16, InSpaceHigh = 32 }

public static class ScienceUtil
{
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon)
    {
        CBAttributeMapSO.MapAttribute a = body.BiomeMap != null ? body.BiomeMap.GetAtt(lat, lon) : null;
        return a != null ? a.name.Replace(" ", string.Empty) : string.Empty;
    }

    public static string GetBiomedisplayName(CelestialBody body, string biome)
    {
        if (body.BiomeMap != null)
            foreach (CBAttributeMapSO.MapAttribute a in body.BiomeMap.Attributes)
                if (a.name.Replace(" ", string.Empty) == biome) return a.displayname;
        return biome;
    }

    public static ExperimentSituations GetExperimentSituation(Vessel v)
    {
        if (v.Landed) return ExperimentSituations.SrfLanded;
        if (v.Splashed) return ExperimentSituations.SrfSplashed;
        // This stub never gives FlyingLow or FlyingHigh: a vessel that is neither landed nor
        // splashed counts as InSpaceLow below spaceHighAltitude and InSpaceHigh above it. The game
        // instead reports a flying situation for a vessel inside an atmosphere.
        return v.altitude < v.mainBody.spaceHighAltitude ? ExperimentSituations.InSpaceLow : ExperimentSituations.InSpaceHigh;
    }
}

public enum HarvestTypes { Planetary = 0, Oceanic = 1, Atmospheric = 2, Exospheric = 3 }

public struct AbundanceRequest
{
    public double Altitude;
    public int BodyId;
    public bool CheckForLock;
    public double Latitude;
    public double Longitude;
    public HarvestTypes ResourceType;
    public string ResourceName;
}

public class ResourceMap
{
    public static ResourceMap Instance = new ResourceMap();
    private readonly Dictionary<string, float> abundance = new Dictionary<string, float>();

    /// <summary>Sets a resource's abundance on a body, or in one biome of it when the biome is given.</summary>
    public void SetAbundance(string body, string biome, string resource, float value) => abundance[body + "/" + biome + "/" + resource] = value;

    /// <summary>
    /// This stub returns only values set through SetAbundance. It tries the key for the biome
    /// first, then the body-wide key with an empty biome, and gives 0 when neither is set. The game
    /// derives abundance from its resource distribution instead.
    /// </summary>
    public float GetAbundance(AbundanceRequest request)
    {
        CelestialBody body = FlightGlobals.Bodies.Find(b => b.flightGlobalsIndex == request.BodyId);
        if (body == null) return 0f;
        string biome = ScienceUtil.GetExperimentBiome(body, request.Latitude, request.Longitude);
        if (abundance.TryGetValue(body.name + "/" + biome + "/" + request.ResourceName, out float v)) return v;
        return abundance.TryGetValue(body.name + "//" + request.ResourceName, out v) ? v : 0f;
    }
}

public class ScienceExperiment
{
    public string id;
    public string experimentTitle;
    public float baseValue;
    public float scienceCap;
    public float dataScale = 1f;
    public uint situationMask;
    public uint biomeMask;
}

public class ScienceSubject
{
    public string id;
    public string title;
    public float dataScale = 1f;
    public float subjectValue = 1f;
    public float scienceCap;
}

public class ResearchAndDevelopment : ScenarioModule
{
    public static ResearchAndDevelopment Instance;
    private static readonly Dictionary<string, ScienceSubject> subjects = new Dictionary<string, ScienceSubject>();

    public static ScienceExperiment GetExperiment(string experimentID)
    {
        foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("EXPERIMENT_DEFINITION"))
        {
            if (n.GetValue("id") != experimentID) continue;
            return new ScienceExperiment
            {
                id = experimentID,
                experimentTitle = n.GetValue("title"),
                baseValue = Number(n, "baseValue", 0f),
                scienceCap = Number(n, "scienceCap", 0f),
                dataScale = Number(n, "dataScale", 1f),
                situationMask = (uint)Number(n, "situationMask", 0f),
                biomeMask = (uint)Number(n, "biomeMask", 0f),
            };
        }
        return null;
    }

    private static float Number(ConfigNode n, string key, float fallback)
        => float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;

    public static ScienceSubject GetExperimentSubject(ScienceExperiment experiment, ExperimentSituations situation, CelestialBody body, string biome, string displayBiome)
    {
        bool useBiome = (experiment.biomeMask & (uint)situation) != 0 && !string.IsNullOrEmpty(biome);
        string id = experiment.id + "@" + body.name + situation + (useBiome ? biome : string.Empty);
        if (subjects.TryGetValue(id, out ScienceSubject known)) return known;
        // This stub leaves subjectValue at 1 and copies scienceCap unchanged. The game sets
        // subjectValue from the body's science multiplier for the situation and scales the cap by
        // it.
        ScienceSubject s = new ScienceSubject
        {
            id = id,
            title = experiment.experimentTitle + " from " + body.displayName.LocalizeRemoveGender() + " " + situation + (useBiome ? " " + displayBiome : string.Empty),
            dataScale = experiment.dataScale,
            scienceCap = experiment.scienceCap,
        };
        subjects[id] = s;
        return s;
    }

    /// <summary>A subject already made, or one rebuilt from the parts of its id.</summary>
    public static ScienceSubject GetSubjectByID(string subjectID)
    {
        if (subjectID == null) return null;
        if (subjects.TryGetValue(subjectID, out ScienceSubject known)) return known;
        int at = subjectID.IndexOf('@');
        ScienceExperiment exp = at > 0 ? GetExperiment(subjectID.Substring(0, at)) : null;
        if (exp == null) return null;
        string rest = subjectID.Substring(at + 1);
        foreach (CelestialBody body in FlightGlobals.Bodies)
        {
            if (!rest.StartsWith(body.name, StringComparison.Ordinal)) continue;
            string tail = rest.Substring(body.name.Length);
            foreach (ExperimentSituations sit in Enum.GetValues(typeof(ExperimentSituations)))
                if (tail.StartsWith(sit.ToString(), StringComparison.Ordinal))
                {
                    string biome = tail.Substring(sit.ToString().Length);
                    ScienceSubject s = GetExperimentSubject(exp, sit, body, biome, ScienceUtil.GetBiomedisplayName(body, biome));
                    if (s.id == subjectID) return s;
                }
        }
        return null;
    }

    public static float GetReferenceDataValue(float dataAmount, ScienceSubject subject) => dataAmount / subject.dataScale * subject.subjectValue;
}

public class ScienceData
{
    public float dataAmount;
    public float baseTransmitValue;
    public float transmitBonus;
    public float labValue;
    public string subjectID;
    public string title;
    public bool triggered;
    public uint container;

    public ScienceData(float amount, float xmitValue, float xmitBonus, string id, string dataName, bool triggered = false, uint container = 0)
    {
        dataAmount = amount; baseTransmitValue = xmitValue; transmitBonus = xmitBonus;
        subjectID = id; title = dataName; this.triggered = triggered; this.container = container;
    }

    public ScienceData(ConfigNode node)
    {
        subjectID = node.GetValue("subjectID");
        title = node.GetValue("title");
        dataAmount = float.Parse(node.GetValue("data") ?? "0", CultureInfo.InvariantCulture);
        baseTransmitValue = float.Parse(node.GetValue("xmit") ?? "0", CultureInfo.InvariantCulture);
        transmitBonus = float.Parse(node.GetValue("xmitBonus") ?? "0", CultureInfo.InvariantCulture);
        labValue = float.Parse(node.GetValue("labValue") ?? "0", CultureInfo.InvariantCulture);
        triggered = node.GetValue("triggered") == "True";
        container = uint.Parse(node.GetValue("container") ?? "0", CultureInfo.InvariantCulture);
    }

    public void Save(ConfigNode node)
    {
        node.AddValue("subjectID", subjectID);
        node.AddValue("title", title);
        node.AddValue("data", dataAmount);
        node.AddValue("xmit", baseTransmitValue);
        node.AddValue("xmitBonus", transmitBonus);
        node.AddValue("labValue", labValue);
        node.AddValue("triggered", triggered);
        node.AddValue("container", container);
    }
}
