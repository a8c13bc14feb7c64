/*
 * Stand-in for the host game's parts, resources and vessels: resource amounts and flow states
 * (a flow change fires GameEvents.onPartResourceFlowStateChange), module lookup, drawing a
 * resource from the vessel's parts, and the vessel's situation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AvailablePart
{
    public string name;
    public string title;
}

public class PartResource
{
    public Part part;
    public string resourceName;
    public double amount;
    public double maxAmount;
    private bool flow = true;

    public bool flowState
    {
        get => flow;
        set
        {
            if (flow == value) return;
            bool from = flow;
            flow = value;
            GameEvents.onPartResourceFlowStateChange.Fire(new GameEvents.HostedFromToAction<PartResource, bool>(this, from, value));
        }
    }
}

public class PartResourceList : List<PartResource>
{
    public PartResource this[string name] => Find(r => r.resourceName == name);
}

public class Part : MonoBehaviour
{
    public uint persistentId;
    public uint flightID;
    public AvailablePart partInfo = new AvailablePart();
    public Vessel vessel;
    public PartResourceList Resources = new PartResourceList();
    public List<PartModule> Modules = new List<PartModule>();
    public int protoModuleCrewCount;

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T t) return t;
        return null;
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        List<T> found = new List<T>();
        foreach (PartModule m in Modules) if (m is T t) found.Add(t);
        return found;
    }

    /// <summary>A model transform: kept at the vessel's height over the ground, pointing down.</summary>
    public Transform FindModelTransform(string childName) => new ModelTransform { part = this, forward = Vector3.down };

    private class ModelTransform : Transform
    {
        public Part part;
        public override Vector3 position
        {
            get => new Vector3(0f, part.vessel != null ? (float)part.vessel.heightFromTerrain : 0f, 0f);
            set { }
        }
    }

    /// <summary>Draws up to the amount from the vessel's parts holding the resource with open flow; returns what it got.</summary>
    public double RequestResource(string resourceName, double demand)
    {
        double got = 0.0;
        foreach (PartResource r in FlowingResources(resourceName))
        {
            double take = Math.Min(demand - got, r.amount);
            r.amount -= take;
            got += take;
            if (got >= demand) break;
        }
        return got;
    }

    /// <summary>The resource in each part of the vessel (or this part alone) whose flow is open.</summary>
    internal IEnumerable<PartResource> FlowingResources(string resourceName)
    {
        foreach (Part p in vessel != null ? vessel.parts : new List<Part> { this })
        {
            PartResource r = p.Resources[resourceName];
            if (r != null && r.flowState) yield return r;
        }
    }

    /// <summary>Adds the amount (negative: removes it) to one of this part's resources.</summary>
    public void TransferResource(PartResource resource, double amount, Part other)
    {
        resource.amount = Math.Max(0.0, Math.Min(resource.maxAmount, resource.amount + amount));
    }
}

public class Vessel : MonoBehaviour
{
    public string vesselName;
    public List<Part> parts = new List<Part>();
    public CelestialBody mainBody;
    public bool Landed;
    public bool Splashed;
    public bool packed;
    public double horizontalSrfSpeed;
    public double latitude;
    public double longitude;
    public double altitude;
    public double heightFromTerrain;

    public T FindPartModuleImplementing<T>() where T : class
    {
        foreach (Part p in parts) { T m = p.FindModuleImplementing<T>(); if (m != null) return m; }
        return null;
    }

    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        List<T> found = new List<T>();
        foreach (Part p in parts) found.AddRange(p.FindModulesImplementing<T>());
        return found;
    }
}
