/*
 * Numbered vessel kinds; Unknown is zero, so a default value reads as unclassified.
 */
namespace CalneRia.Logistics
{
    public enum VesselClassification
    {
        Unknown = 0,
        Satellite = 1,
        OrbitalStation = 2,
        Lander = 3,
        SurfaceBase = 4,
        Rover = 5,
        ISRURover = 6,
        CrewVehicle = 7,
        DockingTarget = 8,
    }
}
