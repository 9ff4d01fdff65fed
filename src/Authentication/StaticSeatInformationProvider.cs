using TIMSS.Client.Implementation.Security.Authentication;
using TIMSS.Security.Network;

namespace Milerel.DataServices.Core.Authentication
{
    /// <summary>
    /// Class to specify seat information and password when authenticating with Milerel API
    /// </summary>
    internal class StaticSeatInformationProvider : ISeatInformationProvider
    {
        /// <summary>
        /// Both values are fixed at construction and returned unchanged on every call, so one
        /// provider always supplies the same seat and password.
        /// </summary>
        private string _password;
        private SeatInformation _seatInformation;

        /// <summary>
        /// Constructor to specify seat information and password
        /// </summary>
        /// <param name="seatInformation"></param>
        /// <param name="password"></param>
        public StaticSeatInformationProvider (SeatInformation seatInformation, string password)
        {
            _seatInformation = seatInformation;
            _password = password;
        }

        /// <summary>
        /// Method to get password
        /// </summary>
        /// <returns></returns>
        public string GetPassword()
        {
            // Returned exactly as given to the constructor, including null.
            return _password;
        }

        /// <summary>
        /// Method to get seat information
        /// </summary>
        /// <returns></returns>
        public SeatInformation GetSeatInformation()
        {
            return _seatInformation;
        }
    }
}
