// Stand-in for the licence status of the GalteMex.ActiveDirectory.Library directory library: the licence
// stand-in always refuses, so the state is always Blocked.
namespace GalteMex.ActiveDirectory.Library.Licensing
{
    public class LicensingStatus
    {
        public enum States { Blocked }

        public States State { get { return States.Blocked; } }
    }
}
