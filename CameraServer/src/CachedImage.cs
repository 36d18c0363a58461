using System;
using System.Drawing;

namespace CameraServer
{
    /// <summary>
    /// Container for Image with request and response DateTime properties
    /// </summary>
    public class CachedImage
    {
        /// <summary>
        /// Contains DateTime of request for picture
        /// </summary>
        public DateTime Request
        {
            get
            {
                return _request;
            }
        }
        /// <summary>
        /// Comtains DateTime of response with image
        /// </summary>
        public DateTime Response
        {
            get
            {
                return _response;
            }
        }
        /// <summary>
        /// Gets/Sets Image
        /// </summary>
        public Bitmap Image
        {
            get
            {
                return _image;
            }
            set
            {
                // Setting the image stamps the response time. Until then it is MinValue, and
                // ResponseTimeMs is hugely negative.
                _response = DateTime.Now;
                _image = value;
            }
        }
        /// <summary>
        /// Gets response time in milliseconds
        /// </summary>
        public double ResponseTimeMs
        {
            get
            {
                // Example: created at 10:00:00.000 and image set at 10:00:00.350 gives 350.
                return (_response - _request).TotalMilliseconds;
            }
        }
        private Bitmap _image = null;

        /// <summary>
        /// The request time is fixed when the instance is created, so create it just before the
        /// camera call if ResponseTimeMs is to cover the fetch.
        /// </summary>
        private DateTime _request = DateTime.Now;
        private DateTime _response = DateTime.MinValue;
    }
}
