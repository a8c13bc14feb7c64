/*
 * Each test loads a save into a fresh example host and drives sampling, moving, reviewing and
 * studying through the host's text commands. It then checks ore amounts, flow states, tank labels,
 * subject ids and the last screen message. The fixture resets the static ScreenMessages state
 * before and after loading, so LastMessage only reflects the test's own commands. Parallel runs
 * are disabled because tests share static state such as ScreenMessages.Posted and
 * FlightGlobals.Bodies.
 */
using System;
using System.IO;
using System.Linq;
using ExampleHost;
using KSP.UI.Screens.Flight.Dialogs;
using SimpleSampleScience;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleSampleScience.Tests
{
    /// <summary>The example host with a save loaded, as a player starts it.</summary>
    public abstract class HostFixture
    {
        /// <summary>
        /// Resolved once per test run and shared by every fixture; the saves and GameData are read
        /// from under it.
        /// </summary>
        internal static readonly string Root = FindRoot();
        internal Host host;

        protected HostFixture(string save)
        {
            // ScreenMessages is static, so a handler left by an earlier test is dropped before the
            // new host starts.
            ScreenMessages.OnPost = null;
            host = new Host(Root);
            host.Load(Path.Combine(Root, "host", "saves", save + ".sfs"));
            // Messages posted while loading are cleared, so assertions only see what the test's
            // own commands produce.
            ScreenMessages.Posted.Clear();
        }

        /// <summary>
        /// Walks up from the test binary's directory until it finds a folder containing GameData.
        /// If no ancestor has one, GetDirectoryName eventually returns null and Path.Combine
        /// throws.
        /// </summary>
        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "GameData"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// A command passes only when host.Run returns null; any other return value fails the test
        /// at that command.
        /// </summary>
        internal void Run(params string[] lines) { foreach (string l in lines) Assert.Null(host.Run(l)); }
        /// <summary>
        /// Uses Last(), which throws when no message has been posted, so the test fails there
        /// rather than comparing against null.
        /// </summary>
        internal string LastMessage => ScreenMessages.Posted.Last().message;
        internal ModuleSampleTank Tank(uint id) => host.PartById(id).FindModuleImplementing<ModuleSampleTank>();
        internal PartResource Ore(uint id) => host.PartById(id).Resources["Ore"];
        /// <summary>
        /// Starts a drill cycle into tank part 2 and waits 16 s. The save-and-load test below shows
        /// the cycle finishes within that time (5 s + 11 s).
        /// </summary>
        internal void Sample() => Run("click 1 TakeSample", "pick 2", "wait 16");
        /// <summary>
        /// Gives a new file name under the temp folder on each call, so saves from different tests
        /// never collide.
        /// </summary>
        internal string Temp() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sfs");
    }

    /// <summary>Each job driven through the example host, as a player would.</summary>
    public class JobTests : HostFixture
    {
        public JobTests() : base("landed") { }

        [Fact]
        public void GroundSampleFillsTheTankAndOpensTheReview()
        {
            Sample();
            // The tank's Ore goes from its saved amount to 75 units, compared to three decimals.
            Assert.Equal(75, Ore(2).amount, 3);
            Assert.Equal("Kerbin Midlands core", Tank(2).Label);
            // The subject id is experiment id, "@", body, situation and biome with spaces removed,
            // joined as GetExperimentSubject builds it. The label instead uses the biome's display
            // name.
            Assert.Equal("sss_coreSample@KerbinSrfLandedMidLands", Tank(2).SampleData.subjectID);
            Assert.Same(Tank(2).SampleData, ExperimentsResultDialog.Page.pageData);
            Assert.Equal("Core sample stored in Sample Ore Tank.", LastMessage);
        }

        [Fact]
        public void StopAndNoPowerEndTheCycleAndUnsealTheTank()
        {
            // Stopping 5 s into the 16 s cycle must reopen the tank's Ore flow and leave no
            // sample.
            Run("click 1 TakeSample", "pick 2", "wait 5", "click 1 StopSample");
            Assert.Equal("Sampling stopped.", LastMessage);
            Assert.True(Ore(2).flowState);
            Assert.False(Tank(2).HasSample);

            Run("click 1 TakeSample", "pick 3", "wait 1");
            // Part 5 holds the vessel's ElectricCharge. Emptying it, then running a short 0.02 s
            // wait, lets the next update see the shortage.
            host.PartById(5).Resources["ElectricCharge"].amount = 0;
            Run("wait 0.02");
            Assert.Equal("Sampling stopped: not enough ElectricCharge.", LastMessage);
            Assert.True(Ore(3).flowState);
        }

        [Fact]
        public void SealedSampleIsLostWhenItsOreIsDrained()
        {
            Sample();
            // After a completed sample the tank's Ore flow is closed, which keeps the sample
            // sealed.
            Assert.False(Ore(2).flowState);
            Run("valve 2 open");
            Assert.Equal("Ore valve opened: the 75 unit sample is no longer sealed.", LastMessage);
            // Once the valve is open, draining even one unit makes the sample lost on the next
            // update.
            Run("drain 2 1", "wait 0.02");
            Assert.StartsWith("The sample Kerbin Midlands core was lost", LastMessage);
            Assert.False(Tank(2).HasSample);
        }

        [Fact]
        public void ReviewButtonsKeepRefuseDiscardAndSendToLab()
        {
            Sample();
            // After "keep", reviewing again and choosing transmit is refused for a core sample,
            // and the sample stays in the tank.
            Run("press keep", "click 2 ReviewSample", "press transmit");
            Assert.Equal("A core sample cannot be transmitted.", LastMessage);
            Assert.True(Tank(2).HasSample);
            Run("click 2 ReviewSample", "press lab");
            Assert.Equal("Studying Kerbin Midlands core.", LastMessage);
            // The study on lab part 4 is abandoned first; only then can the sample be discarded.
            // Discarding empties the tank and reopens its Ore flow.
            Run("click 4 AbandonStudy", "click 2 ReviewSample", "press discard");
            Assert.Equal("Sample Kerbin Midlands core discarded.", LastMessage);
            Assert.False(Tank(2).HasSample);
            Assert.True(Ore(2).flowState);
        }

        [Fact]
        public void MoveFinishesAfterLoadOrAbortsWithTheOreReturned()
        {
            Sample();
            // The move is saved and reloaded 5 s in. The load must resume it and finish with all
            // 75 units in part 3 and none left in part 2.
            Run("press keep", "click 2 TransferSampleOut", "pick 3", "wait 5");
            string file = Temp();
            Run("save " + file, "load " + file);
            Assert.Equal("Sample moved to Sample Ore Tank.", LastMessage);
            Assert.Equal(75, Ore(3).amount, 3);
            Assert.Equal(0, Ore(2).amount, 3);
            Assert.Equal("Kerbin Midlands core", Tank(3).Label);

            // Filling part 2 to its maximum during a move back makes the move abort. Its 75 units
            // stay in part 3 with the sample.
            Run("click 3 TransferSampleOut", "pick 2", "wait 1");
            Ore(2).amount = Ore(2).maxAmount;
            Run("wait 0.02");
            Assert.Equal("Sample move aborted.", LastMessage);
            Assert.Equal(75, Ore(3).amount, 3);
            Assert.True(Tank(3).HasSample);
            Assert.True(Ore(2).flowState);
        }

        [Fact]
        public void StudyCompletesFeedsTheLabAndIsRememberedAcrossSaves()
        {
            Sample();
            Run("press lab", "wait 301");
            ModuleScienceLab lab = host.PartById(4).FindModuleImplementing<ModuleScienceLab>();
            // The message shows the lab value to one decimal; the product of the factors, 2.75, is
            // stored as 3.
            Assert.Equal("Study complete: 3.0 data added to the lab.", LastMessage);
            // 20 science × 1.1 surface × 1.25 context × 0.1 homeworld, rounded.
            Assert.Equal(3f, lab.dataStored, 3);
            Assert.Contains("sss_coreSample@KerbinSrfLandedMidLands", lab.ExperimentData);
            Assert.False(Tank(2).HasSample);

            string file = Temp();
            // The studied subject must survive a save and load. Starting a new sample at the same
            // site is then refused before any tank picker opens.
            Run("save " + file, "load " + file, "click 1 TakeSample");
            Assert.Equal("This site has already been studied.", LastMessage);
            Assert.Null(PartItemTransfer.Instance);
        }

        [Fact]
        public void DrillStateSurvivesSaveAndLoadMidCycle()
        {
            Run("click 1 TakeSample", "pick 2", "wait 5");
            string file = Temp();
            // A save taken 5 s into the cycle, followed by 11 s more after loading, completes the
            // same 16 s cycle.
            Run("save " + file, "load " + file, "wait 11");
            Assert.Equal("Core sample stored in Sample Ore Tank.", LastMessage);
            Assert.Equal(75, Ore(2).amount, 3);
            Assert.Equal(75, Tank(2).sampleAmount, 3);
        }

        [Fact]
        public void SkeletonIsWrittenForSolidBodiesWithBiomes()
        {
            // All .cfg files under GameData are copied into a new temp root with their relative
            // paths kept. The skeleton is then written there, leaving the real GameData untouched.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            foreach (string f in Directory.GetFiles(Path.Combine(Root, "GameData"), "*.cfg", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(root, Path.GetRelativePath(Root, f));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(f, copy);
            }
            // An extra settings file turns on writeResultsSkeleton for this copy only.
            File.WriteAllText(Path.Combine(root, "GameData", "on.cfg"), "SSS_SETTINGS\n{\n\twriteResultsSkeleton = true\n}\n");
            host = new Host(root);
            // The host reads config from the copy, but the save still comes from the real root.
            host.Load(Path.Combine(Root, "host", "saves", "landed.sfs"));
            // Minmus is added with a solid surface by default but no BiomeMap, so it must not
            // appear in the skeleton.
            FlightGlobals.Bodies.Add(new CelestialBody { name = "Minmus", displayName = "Minmus" });
            Run("spacecentre");
            string results = File.ReadAllText(Path.Combine(root, "GameData", "SimpleSampleScience", "PluginData", "SSS_ResultsSkeleton.cfg"));
            Assert.Contains("KerbinSrfLandedMidLands = #SSS_Core_Kerbin_MidLands", results);
            Assert.DoesNotContain("Sun", results);
            Assert.DoesNotContain("Minmus", results);
            string loc = File.ReadAllText(Path.Combine(root, "GameData", "SimpleSampleScience", "PluginData", "SSS_ResultsLocalization.cfg"));
            Assert.Contains("#SSS_Core_Kerbin = PLACEHOLDER: Kerbin core.", loc);
        }
    }

    public class AsteroidTests : HostFixture
    {
        public AsteroidTests() : base("asteroid") { }

        [Fact]
        public void AsteroidSampleTakesItsSubjectFromTheSeed()
        {
            // From the asteroid save, the subject is taken in space, not landed, and its biome
            // part comes from the asteroid's seed rather than a biome map.
            Sample();
            Assert.Equal("sss_asteroidSample@KerbinInSpaceLowAst1234", Tank(2).SampleData.subjectID);
            Assert.Equal("Asteroid Ast. HSJ-227 core", Tank(2).Label);
        }
    }
}
