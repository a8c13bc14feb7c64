/*
 * Stand-in for the host game's events, screen messages, scenes, time step, scenarios, add-on
 * attributes and the UI bits the mod touches (locks, part menus).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback<T>(T arg);
public delegate void Callback<T1, T2>(T1 arg1, T2 arg2);

public class EventData<T>
{
    private readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> handler) => handlers.Add(handler);
    public void Remove(Action<T> handler) => handlers.Remove(handler);
    public void Fire(T data) { foreach (Action<T> h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public struct HostedFromToAction<A, B>
    {
        public A host;
        public B from;
        public B to;
        public HostedFromToAction(A host, B from, B to) { this.host = host; this.from = from; this.to = to; }
    }

    public static EventData<HostedFromToAction<PartResource, bool>> onPartResourceFlowStateChange = new EventData<HostedFromToAction<PartResource, bool>>();
    public static EventData<ScienceData> OnExperimentDeployed = new EventData<ScienceData>();
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
    public ScreenMessage(string message, float duration, ScreenMessageStyle style) { this.message = message; this.duration = duration; this.style = style; }
}

public static class ScreenMessages
{
    /// <summary>Every message posted, in order.</summary>
    public static readonly List<ScreenMessage> Posted = new List<ScreenMessage>();
    /// <summary>
    /// Messages are only recorded and printed to the console here; in the game they are drawn on
    /// screen for their duration.
    /// </summary>
    public static Action<ScreenMessage> OnPost = m => Console.WriteLine("[message] " + m.message);

    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
        => PostScreenMessage(message, new ScreenMessage(message, duration, style));

    public static ScreenMessage PostScreenMessage(string message, ScreenMessage style)
    {
        ScreenMessage m = new ScreenMessage(message, style.duration, style.style);
        Posted.Add(m);
        OnPost?.Invoke(m);
        return m;
    }
}

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

public class CareerParams { public float ScienceGainMultiplier = 1f; }
public class GameParameters { public CareerParams Career = new CareerParams(); }
public class Game { public GameParameters Parameters = new GameParameters(); }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.FLIGHT;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static Game CurrentGame = new Game();
}

public static class TimeWarp
{
    /// <summary>
    /// Fixed at 0.02 s here unless set; in the game it follows the physics step and grows under
    /// physics warp.
    /// </summary>
    public static float fixedDeltaTime = 0.02f;
}

public enum ScenarioCreationOptions { None = 0, AddToNewGames = 1, AddToExistingGames = 2, AddToAllGames = 3 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre, EditorAny, Flight, TrackingStation }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[Flags]
public enum ControlTypes : ulong { None = 0, TWEAKABLES_ANYCONTROL = 1, TWEAKABLES_FULLONLY = 2 }

public static class InputLockManager
{
    public static ControlTypes lockMask = ControlTypes.None;
    public static bool IsUnlocked(ControlTypes types) => (lockMask & types) == 0;
}

public static class UIPartActionResourceTransfer
{
    public static bool transferRequiresFullControl = false;
}

public static class MonoUtilities
{
    /// <summary>
    /// Empty here; in the game it refreshes the part's open right-click menu.
    /// </summary>
    public static void RefreshPartContextWindow(Part part) { }
}
