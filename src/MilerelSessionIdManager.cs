using System.Web;
using System.Web.SessionState;

namespace Milerel.DataServices.Core
{
    /// <summary>
    /// Custom Session Manager Class to re-use common session for all requests and avoid creating a new
    /// Session for each state.
    /// NOTE: This will clear the session variables for all users under single IIS instance.
    /// </summary>
    public class MilerelSessionIDManager : SessionIDManager
    {
        /// <summary>
        /// The one session id handed out for every request. Validate below must accept it.
        /// </summary>
        public const string SessionID = "MilerelSessionReuse";

        /// <summary>
        /// Override sessionId with the constant value
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override string CreateSessionID(HttpContext context)  
        {
            // Because every new session gets this id, all requests resolve to the same session
            // state.
            return SessionID;
        }

        /// <summary>
        /// Override Session Validate method to return same session always during SessionID Validation by the framework 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public override bool Validate(string id)
        {
            // Accepting every id keeps the framework from rejecting the fixed id and issuing a
            // fresh one.
            return true;
        }
    }
}
