/*
 * A persistable car-service sedan subclass that stores its owner hunter id, a request token, and
 * arrived and departed flags.
 */
namespace ZenneLor
{
    [Sims3.SimIFace.PersistableAttribute]
    public sealed class AfterlifeHunterVehicle :
        Sims3.Gameplay.Objects.Vehicles.CarServiceSedan
    {
        public ulong OwnerHunterId;
        public long RequestToken;
        public bool Arrived;
        public bool Departed;
        public AfterlifeHunterVehicle() { }
    }
}
