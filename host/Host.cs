/*
 * Example host: does the game's part and no more. Loads GameData through the stand-in database,
 * builds the vessel of a save from the part configs, starts the mod's modules in the flight scene,
 * and runs the player's commands: menu clicks, the part picker, dialog buttons, physics time,
 * valves, draining, save and load, and the Space Centre.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using KSP.Localization;
using KSP.UI.Screens.Flight.Dialogs;
using SimpleSampleScience;
using UnityEngine;

namespace ExampleHost
{
    /// <summary>
    /// Holds the one vessel of the loaded save and drives its part modules the way the game would,
    /// mostly through reflection, so Load must run before any other member that touches Vessel.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Null until Load; each Load replaces it with a vessel built afresh from the save.
        /// </summary>
        public Vessel Vessel;
        /// <summary>
        /// The whole loaded save; Save copies its BODY nodes back unchanged instead of rebuilding
        /// them from FlightGlobals.
        /// </summary>
        private ConfigNode bodies;
        /// <summary>
        /// Add-on types with once set that have already been started; HashSet.Add returns false for
        /// a type already here, which is how EnterSpaceCentre skips them.
        /// </summary>
        private readonly HashSet<Type> addonsRun = new HashSet<Type>();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public Host(string rootPath)
        {
            // Set before the database loads, and the database reads the GameData folder under this
            // same root.
            KSPUtil.ApplicationRootPath = rootPath;
            GameDatabase.Instance.Load(rootPath);
        }

        /// <summary>
        /// Enumerated afresh on every use: parts in list order, each part's modules in their order.
        /// Wait takes a snapshot with ToList before calling modules.
        /// </summary>
        public IEnumerable<PartModule> Modules => Vessel.parts.SelectMany(p => p.Modules);
        public Part PartById(uint id) => Vessel.parts.Find(p => p.persistentId == id);

        public void Load(string savePath)
        {
            // Old modules get their OnDestroy, where one exists, before anything is replaced; Call
            // does nothing for a module without it.
            if (Vessel != null) foreach (PartModule m in Modules) Call(m, "OnDestroy");
            // An open picker or result dialog from the previous vessel would otherwise stay open
            // over the new one.
            PartItemTransfer.Instance = null;
            ExperimentsResultDialog.Page = null;
            // Back to flight even after spacecentre, since Update and the converter's FixedUpdate
            // do nothing outside flight.
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            ConfigNode save = ConfigNode.Load(savePath);
            bodies = save;
            // Bodies and abundances are rebuilt from scratch, so flightGlobalsIndex counts from 0
            // in the save's BODY order.
            FlightGlobals.Bodies.Clear();
            ResourceMap.Instance = new ResourceMap();
            foreach (ConfigNode b in save.GetNodes("BODY"))
            {
                // displayName falls back to name. home is true only for exactly "true", while
                // solid is true unless exactly "false", so a body without a solid value counts as
                // solid.
                CelestialBody body = new CelestialBody
                {
                    name = b.GetValue("name"), displayName = b.GetValue("displayName") ?? b.GetValue("name"),
                    isHomeWorld = b.GetValue("home") == "true", hasSolidSurface = b.GetValue("solid") != "false",
                    flightGlobalsIndex = FlightGlobals.Bodies.Count,
                };
                // Body-wide abundance goes under the empty biome name; per-biome values follow
                // below.
                if (b.HasValue("Ore")) ResourceMap.Instance.SetAbundance(body.name, string.Empty, "Ore", (float)Float(b.GetValue("Ore")));
                ConfigNode[] biomes = b.GetNodes("BIOME");
                // A body with no BIOME nodes gets no BiomeMap set here; a biome without
                // minLatitude gets -90.
                if (biomes.Length > 0) body.BiomeMap = new CBAttributeMapSO { Attributes = biomes.Select(n => new CBAttributeMapSO.MapAttribute
                {
                    name = n.GetValue("name"), displayname = n.GetValue("displayName") ?? n.GetValue("name"),
                    minLatitude = n.HasValue("minLatitude") ? Float(n.GetValue("minLatitude")) : -90.0,
                }).ToArray() };
                foreach (ConfigNode n in biomes)
                    if (n.HasValue("Ore")) ResourceMap.Instance.SetAbundance(body.name, n.GetValue("name").Replace(" ", string.Empty), "Ore", (float)Float(n.GetValue("Ore")));
                FlightGlobals.Bodies.Add(body);
            }
            ResearchAndDevelopment.Instance = new ResearchAndDevelopment();

            // Only the first VESSEL node is read. A situation other than LANDED or SPLASHED leaves
            // both flags false, and a missing number becomes 0 through Float.
            ConfigNode v = save.GetNode("VESSEL");
            string situation = v.GetValue("situation");
            Vessel = new Vessel
            {
                vesselName = v.GetValue("name"), mainBody = FlightGlobals.GetBodyByName(v.GetValue("body")),
                Landed = situation == "LANDED", Splashed = situation == "SPLASHED", packed = v.GetValue("packed") == "true",
                latitude = Float(v.GetValue("lat")), longitude = Float(v.GetValue("lon")), altitude = Float(v.GetValue("alt")),
                heightFromTerrain = Float(v.GetValue("height")), horizontalSrfSpeed = Float(v.GetValue("speed")),
            };
            FlightGlobals.ActiveVessel = Vessel;
            // Vessel must already be assigned, because BuildPart stores it in each part.
            foreach (ConfigNode p in v.GetNodes("PART")) Vessel.parts.Add(BuildPart(p));

            foreach (ConfigNode s in save.GetNodes("SCENARIO"))
                if (s.GetValue("name") == nameof(SampleRegistry)) new SampleRegistry().OnLoad(s);
            // Started only after every part and the scenario are loaded. A splashed vessel starts
            // as Orbital, because only Landed picks StartState.Landed.
            foreach (PartModule m in Modules) m.OnStart(Vessel.Landed ? StartState.Landed : StartState.Orbital);
        }

        /// <summary>
        /// Builds a part from its GameData config, then lays the saved state over it. Throws
        /// ArgumentException when either the part config or a module type cannot be found.
        /// </summary>
        private Part BuildPart(ConfigNode saved)
        {
            string name = saved.GetValue("name");
            // The first PART config with that name across all loaded files wins.
            ConfigNode config = GameDatabase.Instance.GetConfigNodes("PART").FirstOrDefault(n => n.GetValue("name") == name)
                ?? throw new ArgumentException("no part config " + name);
            Part part = new Part { vessel = Vessel, persistentId = uint.Parse(saved.GetValue("persistentId"), Inv) };
            part.flightID = part.persistentId;
            part.partInfo.name = name;
            part.partInfo.title = config.GetValue("title");
            // A part saved without a crew value has no crew.
            part.protoModuleCrewCount = saved.HasValue("crew") ? int.Parse(saved.GetValue("crew"), Inv) : 0;
            // Config resources come first and saved ones after. The lookup by name makes a saved
            // node update the same PartResource, overwriting only the values it has: config
            // maxAmount 1500 with saved amount 300 gives 300/1500.
            foreach (ConfigNode r in config.GetNodes("RESOURCE").Concat(saved.GetNodes("RESOURCE")))
            {
                PartResource res = part.Resources[r.GetValue("name")];
                if (res == null) part.Resources.Add(res = new PartResource { part = part, resourceName = r.GetValue("name") });
                if (r.HasValue("amount")) res.amount = Float(r.GetValue("amount"));
                if (r.HasValue("maxAmount")) res.maxAmount = Float(r.GetValue("maxAmount"));
                // Only "True" opens the flow, which matches what Save writes for true through
                // AddValue; any other text closes it.
                if (r.HasValue("flowState")) res.flowState = r.GetValue("flowState") == "True";
            }
            foreach (ConfigNode mc in config.GetNodes("MODULE"))
            {
                // Each loaded assembly is tried first by full name, then by simple type name; the
                // first assembly with a match wins.
                Type t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(mc.GetValue("name")) ?? a.GetTypes().FirstOrDefault(x => x.Name == mc.GetValue("name")))
                    .FirstOrDefault(x => x != null) ?? throw new ArgumentException("no module " + mc.GetValue("name"));
                PartModule m = (PartModule)Activator.CreateInstance(t);
                m.part = part;
                part.Modules.Add(m);
                // Load runs after part is set and the module is on the part, so loading can reach
                // the part.
                m.Load(mc);
            }
            // Each saved MODULE node goes to the first module with that moduleName; a node with no
            // such module is skipped.
            foreach (ConfigNode ms in saved.GetNodes("MODULE"))
                part.Modules.Find(m => m.moduleName == ms.GetValue("name"))?.Load(ms);
            return part;
        }

        public void Save(string savePath)
        {
            ConfigNode save = new ConfigNode("root");
            // The same node objects as loaded are added, so body data round-trips untouched.
            foreach (ConfigNode b in bodies.GetNodes("BODY")) save.AddNode(b);
            ConfigNode v = save.AddNode("VESSEL");
            v.AddValue("name", Vessel.vesselName);
            v.AddValue("body", Vessel.mainBody.name);
            // Landed is checked before Splashed. Anything else is written as ORBITING, which Load
            // reads back as neither.
            v.AddValue("situation", Vessel.Landed ? "LANDED" : Vessel.Splashed ? "SPLASHED" : "ORBITING");
            v.AddValue("packed", Vessel.packed ? "true" : "false");
            foreach (var kv in new Dictionary<string, double> { { "lat", Vessel.latitude }, { "lon", Vessel.longitude }, { "alt", Vessel.altitude }, { "height", Vessel.heightFromTerrain }, { "speed", Vessel.horizontalSrfSpeed } })
                v.AddValue(kv.Key, kv.Value);
            foreach (Part p in Vessel.parts)
            {
                ConfigNode pn = v.AddNode("PART");
                pn.AddValue("name", p.partInfo.name);
                pn.AddValue("persistentId", p.persistentId);
                pn.AddValue("crew", p.protoModuleCrewCount);
                foreach (PartResource r in p.Resources)
                {
                    ConfigNode rn = pn.AddNode("RESOURCE");
                    rn.AddValue("name", r.resourceName);
                    // Written with "R", a round-trip format, so a reload gives back the same
                    // double.
                    rn.AddValue("amount", r.amount.ToString("R", Inv));
                    rn.AddValue("maxAmount", r.maxAmount);
                    // A bool becomes "True" or "False" through AddValue, the text BuildPart checks
                    // for.
                    rn.AddValue("flowState", r.flowState);
                }
                // BuildPart later matches these nodes back to modules by moduleName.
                foreach (PartModule m in p.Modules) m.Save(pn.AddNode("MODULE"));
            }
            ConfigNode s = save.AddNode("SCENARIO");
            s.AddValue("name", nameof(SampleRegistry));
            new SampleRegistry().OnSave(s);
            save.Save(savePath);
        }

        /// <summary>Runs physics for the time: FixedUpdate of every module at the fixed step, then OnUpdate.</summary>
        public void Wait(double seconds)
        {
            // The tick count is rounded: 1 s at the 0.02 s step gives 50 ticks, while 0.005 s
            // gives 0 ticks and runs nothing, as does a negative time.
            for (int i = (int)Math.Round(seconds / TimeWarp.fixedDeltaTime); i > 0; i--)
            {
                // The ToList snapshot means a module that changes parts or modules during its
                // FixedUpdate does not alter this loop.
                foreach (PartModule m in Modules.ToList()) Call(m, "FixedUpdate");
                // OnUpdate thus runs once per physics tick.
                Update();
            }
        }

        public void Update()
        {
            // Outside flight, for example after spacecentre, no module gets OnUpdate.
            if (!HighLogic.LoadedSceneIsFlight) return;
            foreach (PartModule m in Modules) m.OnUpdate();
        }

        /// <summary>Starts each Space Centre add-on once per session, as its KSPAddon attribute says.</summary>
        public void EnterSpaceCentre()
        {
            // From here Update does nothing and converters idle until Load sets flight again.
            HighLogic.LoadedScene = GameScenes.SPACECENTER;
            // Only the mod's own assembly is scanned.
            foreach (Type t in typeof(SampleScience).Assembly.GetTypes())
            {
                KSPAddon a = t.GetCustomAttribute<KSPAddon>();
                // Add-ons without once start again on every entry.
                if (a == null || a.startup != KSPAddon.Startup.SpaceCentre || (a.once && !addonsRun.Add(t))) continue;
                MonoBehaviour addon = (MonoBehaviour)Activator.CreateInstance(t);
                Call(addon, "Start");
            }
        }

        /// <summary>Clicks a right-click menu entry; false when the part does not show it.</summary>
        public bool Click(uint partId, string eventName)
        {
            // Refreshes the active and guiActive flags that OnUpdate sets, so the lookup sees the
            // current menu. An unknown part id also gives false.
            Update();
            // The first module on the part whose event has that name and is both shown and active
            // is the one invoked.
            BaseEvent e = PartById(partId)?.Modules.Select(m => m.Events[eventName]).FirstOrDefault(x => x != null && x.guiActive && x.active);
            if (e == null) return false;
            e.Invoke();
            // Runs again so anything read right after the click reflects the change.
            Update();
            return true;
        }

        /// <summary>
        /// Finds a public or non-public instance method with no parameters on the target's type;
        /// when there is none, nothing happens.
        /// </summary>
        private static void Call(object target, string method)
            => target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(target, null);

        /// <summary>
        /// Null or empty text gives 0. Parsing uses the invariant culture, so "1.5" reads the same
        /// in any locale; other unparsable text throws FormatException.
        /// </summary>
        private static double Float(string s) => string.IsNullOrEmpty(s) ? 0.0 : double.Parse(s, Inv);

        public string Show()
        {
            // Refreshes the shown flags first, as Click does.
            Update();
            List<string> lines = new List<string>();
            foreach (Part p in Vessel.parts)
            {
                // One line per part, such as "12 Tank  Ore 300.46/1500 (closed)". Amounts keep at
                // most two decimals, and "(closed)" marks a stopped flow.
                lines.Add(p.persistentId + " " + p.partInfo.title + string.Concat(p.Resources.Select(r =>
                    "  " + r.resourceName + " " + r.amount.ToString("0.##", Inv) + "/" + r.maxAmount.ToString("0.##", Inv) + (r.flowState ? "" : " (closed)"))));
                foreach (PartModule m in p.Modules)
                {
                    // A field shows only when it is visible, has a GUI name and has non-empty
                    // text; its label goes through the localizer.
                    foreach (BaseField f in m.Fields.Where(f => f.guiActive && f.guiName != null && !string.IsNullOrEmpty(Convert.ToString(f.GetValue()))))
                        lines.Add("    " + Localizer.Format(f.guiName) + ": " + f.GetValue());
                    // Event names appear in brackets because they are what the click command
                    // takes.
                    foreach (BaseEvent e in m.Events.Where(e => e.guiActive && e.active))
                        lines.Add("    [" + e.name + "] " + Localizer.Format(e.guiName));
                }
            }
            // The ids listed here are the parts that pick acts on; Select ignores any other part.
            if (PartItemTransfer.Instance != null) lines.Add("picker open: " + string.Join(" ", PartItemTransfer.Instance.ValidParts.Select(p => p.persistentId)) + " valid; "
                + string.Join(" ", PartItemTransfer.Instance.SemiValidParts.Select(p => p.persistentId)) + " semi-valid");
            if (ExperimentsResultDialog.Page != null) lines.Add("result dialog: " + ExperimentsResultDialog.Page.pageData.title + " [discard keep transmit lab]");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>Runs one typed command; returns what it shows, or an error line.</summary>
        public string Run(string line)
        {
            // Splits on spaces, ignoring repeated ones.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # return null, for which Program prints nothing.
            if (w.Length == 0 || w[0].StartsWith("#")) return null;
            // A second word that is not an unsigned number gives id 0.
            uint id = w.Length > 1 && uint.TryParse(w[1], out uint n) ? n : 0;
            switch (w[0])
            {
                // Null means success with nothing to print; otherwise the error line is returned.
                case "click": return Click(id, w[2]) ? null : "no menu entry " + w[2];
                case "pick": if (PartItemTransfer.Instance == null) return "no picker open"; PartItemTransfer.Instance.Select(PartById(id)); return null;
                // With no picker open this does nothing.
                case "cancel": PartItemTransfer.Instance?.Cancel(); return null;
                case "press": return ExperimentsResultDialog.Press(w[1]) ? null : "no dialog button " + w[1];
                case "wait": Wait(Float(w[1])); return null;
                case "valve": PartById(id).Resources["Ore"].flowState = w[2] == "open"; return null;
                // Draining never goes below 0: 3 Ore drained by 5 leaves 0.
                case "drain": PartResource ore = PartById(id).Resources["Ore"]; ore.amount = Math.Max(0.0, ore.amount - Float(w[2])); return null;
                case "save": Save(w[1]); return null;
                case "load": Load(w[1]); return null;
                case "spacecentre": EnterSpaceCentre(); return null;
                case "show": return Show();
                default: return "unknown command " + w[0];
            }
        }
    }
}
