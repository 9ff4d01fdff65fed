// Stand-in for the TIMSS API (the maker's, not available here): start-up of the API.
// The real API signs in its seat here; the stand-in only records that the system was started.
using TIMSS.Client.Implementation.Security.Authentication;

namespace TIMSS
{
    public static class MilerelInitializer
    {
        public static bool SystemWasInitialized { get; private set; }

        public static void Initialize(string appPath, ISeatInformationProvider seatInformationProvider)
        {
            SystemWasInitialized = true;
        }
    }
}
