using System;
namespace IPrintServices
{
    /// <summary>
    /// Implementations turn site print events into display commands and must be opened before
    /// requests and closed afterwards.
    /// </summary>
    public interface IPrintService
    {
        /// <summary>
        /// Opens the print services to initialise any port or files
        /// required to process print requests
        /// </summary>
        void Open();

        /// <summary>
        /// Closes the print service to allow the service to clean up any 
        /// resources used when printing
        /// </summary>
        void Close();

        /// <summary>
        /// Takes a print event form the site controllers and maps the 
        /// request to a print control command
        /// </summary>
        /// <param name="siteId">The site where the print was invoked from</param>
        /// <param name="moduleId">The module where the print was invoked from</param>
        /// <param name="cardId">The identifier of the card if any</param>
        /// <param name="keyCode">The key code which invoked print if any</param>
        /// <param name="dateTime">Simply contains the date time that the request was received.
        /// The print service's internal clock may be set differently thus this value allows 
        /// transations to be synchronised</param>
        /// <returns>The commands to be sent to the printer</returns>
        PrintCommands PrintRequest(int siteId, int moduleId, string cardId, int keyCode, DateTime dateTime); 
    }
}
