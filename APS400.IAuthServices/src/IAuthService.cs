using System;
namespace APS400.IAuthServices
{
    /// <summary>
    /// The contract of an online-authorization plug-in: it decides on a card presented at a
    /// reader whose controller asks the server. Opened before the first request, closed afterwards.
    /// </summary>
    public interface IAuthService
    {
        void Open();

        void Close();

        /// <summary>
        /// Decides on one request.
        /// </summary>
        /// <returns>The authorization result sent back to the controller (1..3)</returns>
        int AuthRequest(int systemId, int readerAddress, string cardString, int keyCode, DateTime dateTime);
    }
}
