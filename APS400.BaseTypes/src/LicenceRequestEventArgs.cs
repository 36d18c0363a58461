using System;

namespace APS400.BaseTypes
{
    /// <summary>
    /// Processes acess requests.
    /// </summary>
    public delegate void LicenceRequestEvent(object sender, LicenceRequestEventArgs request);
    /// <summary>
    /// None is the default until a handler sets Allow or Deny.
    /// </summary>
    public enum LicenceRequestResult { None, Allow, Deny };
    public enum LicenceRequestType { None, TA, VIS, ST, OPN, REC, NDW, GS, ONLINE };

    /// <summary>
    /// Used to request for a license for an specified action.
    /// </summary>
    public class LicenceRequestEventArgs : EventArgs
    {
        #region Private fields

        private int _deviceID;
        private int _systemID;
        private LicenceRequestType _requestType;
        private LicenceRequestResult _requestResult;

        #endregion

        #region Public properties

        /// <summary>
        /// ID of the device.
        /// </summary>
        public int DeviceID
        {
            get { return _deviceID; }
        }

        /// <summary>
        /// ID of the system.
        /// </summary>
        public int SystemID
        {
            get { return _systemID; }
        }

        /// <summary>
        /// Type of the request.
        /// </summary>
        public LicenceRequestType RequestType
        {
            get { return _requestType; }
        }

        /// <summary>
        /// Result of the request (allow or deny), None by default.
        /// </summary>
        public LicenceRequestResult RequestResult
        {
            get { return _requestResult; }
            // The only writable member, so handlers return their decision to the raiser through
            // it.
            set { _requestResult = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The argument order is system then device, unlike the field order.
        /// </summary>
        public LicenceRequestEventArgs(int systemID, int deviceID, LicenceRequestType requestType)
        {
            _systemID = systemID;
            _deviceID = deviceID;
            _requestType = requestType;
        }

        #endregion
    }
}
