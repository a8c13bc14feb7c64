/*
 * Checks single rules by calling module methods directly and by setting vessel, part and resource
 * fields between calls. These rules are the drill's refusals, a tank's refusal reasons, the
 * study's waits, the lab value factors and the studied registry.
 */
using System.Linq;
using KSP.UI.Screens.Flight.Dialogs;
using Xunit;

namespace SimpleSampleScience.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests : HostFixture
    {
        public RuleTests() : base("landed") { }

        /// <summary>
        /// These look up the module on each access, so they follow the host's current parts.
        /// </summary>
        private ModuleSampleDrill Drill => host.PartById(1).FindModuleImplementing<ModuleSampleDrill>();
        private ModuleSampleStudy Study => host.PartById(4).FindModuleImplementing<ModuleSampleStudy>();
        private ModuleScienceLab Lab => host.PartById(4).FindModuleImplementing<ModuleScienceLab>();

        /// <summary>
        /// Calls TakeSample directly instead of through host.Run and returns whatever message it
        /// posted.
        /// </summary>
        private string Refusal()
        {
            Drill.TakeSample();
            return LastMessage;
        }

        [Fact]
        public void DrillRefusesInItsConditionOrder()
        {
            // Conditions are cleared one at a time, so each refusal shows which check comes next.
            // The order is deploy, landed, speed (11 refused, 0 accepted), ground reach (height 5
            // refused, 1 accepted), ore (latitude 70 none, 0.5 some), then a tank with room.
            Vessel v = host.Vessel;
            v.Landed = false;
            Run("click 1 RetractModule");
            Assert.Equal("Deploy the drill first.", Refusal());
            Run("click 1 DeployModule");
            Assert.Equal("The vessel must be landed.", Refusal());
            v.Landed = true;
            v.horizontalSrfSpeed = 11;
            Assert.Equal("The vessel is moving too fast.", Refusal());
            v.horizontalSrfSpeed = 0;
            v.heightFromTerrain = 5;
            Assert.Equal("The drill cannot reach the ground.", Refusal());
            v.heightFromTerrain = 1;
            v.latitude = 70;
            Assert.Equal("There is no ore here.", Refusal());
            v.latitude = 0.5;
            Ore(2).amount = Ore(3).amount = 100;
            Assert.Equal("No sample tank can take this sample.", Refusal());
            Run("cancel");
            Assert.False(Drill.sampling);
        }

        [Fact]
        public void CanAcceptGivesTheFirstReason()
        {
            // Reasons are stacked to show precedence. A full tank gives NoSpace, but adding a
            // sample turns it into HasSample. A receiving tank gives Busy, but removing its
            // resources turns it into NoOreTank.
            string why;
            Ore(3).amount = 100;
            Assert.False(Tank(3).CanAccept(75, out why));
            Assert.Equal("#SSS_Why_NoSpace", why);
            Tank(3).SetSample("x", 100, null);
            Assert.False(Tank(3).CanAccept(75, out why));
            Assert.Equal("#SSS_Why_HasSample", why);
            Tank(2).BeginReceiving();
            Assert.False(Tank(2).CanAccept(75, out why));
            Assert.Equal("#SSS_Why_Busy", why);
            host.PartById(2).Resources.Clear();
            Assert.False(Tank(2).CanAccept(75, out why));
            Assert.Equal("#SSS_Why_NoOreTank", why);
        }

        [Fact]
        public void SemiValidTankExplainsWhyWithTheSampleSize()
        {
            // Part 3 is full, so picking it is refused with the 75 unit size, and the tank picker
            // stays open.
            Ore(3).amount = 100;
            Run("click 1 TakeSample", "pick 3");
            Assert.Equal("This tank has no room for a 75 unit sample.", LastMessage);
            Assert.NotNull(PartItemTransfer.Instance);
        }

        [Fact]
        public void ConsumeForStudyTakesTheSmallestOfRequestSampleAndTank()
        {
            // Request 10, sample 4, ore 6: the smallest, 4, is taken, leaving 2 ore and an empty
            // sample.
            Tank(2).SetSample("x", 4, null);
            Ore(2).amount = 6;
            Assert.Equal(4, Tank(2).ConsumeForStudy(10), 6);
            Assert.Equal(2, Ore(2).amount, 6);
            Assert.Equal(0, Tank(2).sampleAmount);
        }

        [Fact]
        public void StudyWaitsForCrewAndRoomAndStopsWithoutSample()
        {
            // Starting the study with no sample assigned must set that status and switch the
            // converter off.
            Study.StartResourceConverter();
            Run("wait 0.02");
            Assert.Equal("No sample assigned.", Study.status);
            Assert.False(Study.IsActivated);

            Run("click 1 TakeSample", "pick 2", "wait 16", "press lab");
            // Without crew, and then with the lab's storage full, the study only waits: the tank
            // keeps all 75 units each time.
            host.PartById(4).protoModuleCrewCount = 0;
            Run("wait 1");
            Assert.Equal("The lab needs crew.", Study.status);
            Assert.Equal(75, Tank(2).sampleAmount, 6);
            host.PartById(4).protoModuleCrewCount = 1;
            Lab.dataStored = Lab.dataStorage;
            Run("wait 1");
            Assert.Equal("The lab has no room for more data.", Study.status);
            Assert.Equal(75, Tank(2).sampleAmount, 6);
        }

        [Fact]
        public void SecondSampleFindsTheLabBusy()
        {
            Run("click 1 TakeSample", "pick 2", "wait 16", "press lab");
            // Tank 3 gets a second sample with a Shores subject while the lab is still studying
            // the first one.
            Tank(3).SetSample("y", 75, new ScienceData(20, 0, 0, "sss_coreSample@KerbinSrfLandedShores", "y"));
            Run("click 3 ReviewSample", "press lab");
            Assert.Equal("The lab is busy with another sample.", LastMessage);
        }

        [Fact]
        public void LabValueAppliesSurfaceContextAndHomeworldFactors()
        {
            ScienceData data = new ScienceData(20, 0, 0, "sss_coreSample@KerbinSrfLandedMidLands", "d");
            Assert.Equal(3f, SampleScience.LabValue(Lab, data));     // 20 × 1.1 × 1.25 × 0.1 = 2.75
            host.Vessel.Landed = false;
            Assert.Equal(25f, SampleScience.LabValue(Lab, data));    // context only
            host.Vessel.Splashed = true;
            Assert.Equal(2f, SampleScience.LabValue(Lab, data));     // 20 × 1.25 × 0.1 = 2.5, to even
            host.Vessel.Splashed = false;
            data.subjectID = "sss_coreSample@SunSrfLanded";
            Assert.Equal(20f, SampleScience.LabValue(Lab, data));    // another body's subject: no context
            // GetSubjectByID finds no experiment named "unknown", so the lab value falls to 0.
            data.subjectID = "unknown@Kerbin";
            Assert.Equal(0f, SampleScience.LabValue(Lab, data));
        }

        [Fact]
        public void NullOrEmptyIdsAreNeverStudied()
        {
            // Null and empty ids must be ignored by MarkStudied and reported as not studied.
            SampleRegistry.MarkStudied(null);
            SampleRegistry.MarkStudied("");
            Assert.False(SampleRegistry.IsStudied(null));
            Assert.False(SampleRegistry.IsStudied(""));
        }
    }
}
