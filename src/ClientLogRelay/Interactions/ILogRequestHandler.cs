using DordeBex.ClientLogRelay;

namespace DordeBex.ClientLogRelay.Interactions
{
    /// <summary>
    /// Handler for a specific reaction-emoji → client action type.
    /// </summary>
    public interface ILogRequestHandler
    {
        /// <summary>
        /// Returns true if the given Discord user ID may trigger this request.
        /// </summary>
        bool IsAuthorized(string discordUserId);

        /// <summary>
        /// Issues a client-action request.
        /// </summary>
        void HandleRequest(LogRequestContext ctx, string discordUserId, string emoji);
    }
}
