/*
 * Stand-in for the host game's part modules: KSPField and KSPEvent attributes, the field and event
 * lists a right-click menu shows, fields set from a MODULE node and persistent fields written back
 * on save (by reflection on the attributes), then OnLoad / OnSave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public string guiName;
}

public class BaseField
{
    public string name;
    public string guiName;
    public bool guiActive;
    public bool isPersistant;
    internal FieldInfo info;
    internal object host;
    public object GetValue() => info.GetValue(host);
}

public class BaseEvent
{
    public string name;
    public string guiName;
    public bool guiActive;
    public bool active = true;
    internal MethodInfo info;
    internal object host;
    public void Invoke() => info.Invoke(host, null);
}

public class BaseFieldList : List<BaseField>
{
    public BaseField this[string name] => Find(f => f.name == name);
}

public class BaseEventList : List<BaseEvent>
{
    public BaseEvent this[string name] => Find(e => e.name == name);
}

public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

public class PartModule : MonoBehaviour
{
    public Part part;
    public string moduleName;
    public BaseFieldList Fields = new BaseFieldList();
    public BaseEventList Events = new BaseEventList();

    public Vessel vessel => part != null ? part.vessel : null;

    public PartModule()
    {
        moduleName = GetType().Name;
        foreach (FieldInfo f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            KSPField a = f.GetCustomAttribute<KSPField>();
            if (a != null) Fields.Add(new BaseField { name = f.Name, guiName = a.guiName, guiActive = a.guiActive, isPersistant = a.isPersistant, info = f, host = this });
        }
        foreach (MethodInfo m in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            KSPEvent a = m.GetCustomAttribute<KSPEvent>();
            if (a != null) Events.Add(new BaseEvent { name = m.Name, guiName = a.guiName, guiActive = a.guiActive, info = m, host = this });
        }
    }

    /// <summary>Sets every KSPField that the node names, then calls OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        foreach (BaseField f in Fields)
        {
            string value = node.GetValue(f.name);
            if (value != null) f.info.SetValue(this, ParseValue(value, f.info.FieldType));
        }
        OnLoad(node);
    }

    /// <summary>Writes the module's name and its persistent fields, then calls OnSave.</summary>
    public void Save(ConfigNode node)
    {
        // This stub writes only the name and the persistent fields; a module node saved by the
        // game also carries the module's enabled state and its EVENTS and ACTIONS subnodes.
        node.AddValue("name", moduleName);
        foreach (BaseField f in Fields)
            if (f.isPersistant) node.AddValue(f.name, f.GetValue());
        OnSave(node);
    }

    internal static object ParseValue(string value, Type type)
    {
        if (type == typeof(string)) return value;
        if (type.IsEnum) return Enum.Parse(type, value, true);
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnUpdate() { }
    public virtual string GetInfo() => string.Empty;
    public virtual string GetModuleDisplayName() => moduleName;
}

public interface IAnimatedModule
{
    void EnableModule();
    void DisableModule();
    bool ModuleIsActive();
    bool IsSituationValid();
}
