// Stand-in for the TIMSS API (the maker's, not available here): the seat a client signs in with.
// Sign-in is not rebuilt: the stand-in seat carries nothing.
using TIMSS.Security.Network;

namespace TIMSS.Security.Network
{
    public class SeatInformation
    {
    }
}

namespace TIMSS.Client.Implementation.Security.Authentication
{
    public interface ISeatInformationProvider
    {
        string GetPassword();

        SeatInformation GetSeatInformation();
    }

    public class ImmediateSeatInformationProvider : ISeatInformationProvider
    {
        public string GetPassword()
        {
            return null;
        }

        public SeatInformation GetSeatInformation()
        {
            return new SeatInformation();
        }
    }
}
