/*
 * Holds one camera's stored settings and fetches a single still image from it over HTTP. Each
 * setter compares the new value with the current one and sets Changed only when they differ, so a
 * caller can load a camera, clear Changed and later tell whether anything was edited. Name and
 * ImageLink also raise OnHWDescriptionChanged. Two bits of Flags carry the Deleted and
 * ContinuousShooting states. GetImage reads ImageLink, UserName, Password and RequestTimeout on
 * every call, so edits apply to the next fetch.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Cache;
using System.IO;
using System.Threading;

namespace CameraServer
{
    /// <summary>
    /// Camera representing class
    /// </summary>
    public class Camera
    {
        /// <summary>
        /// Occurs when hardware description change
        /// </summary>
        public EventHandler OnHWDescriptionChanged = null;
        /// <summary>
        /// Gets/Sets changed state
        /// </summary>
        public bool Changed
        {
            get
            {
                return _changed;
            }
            set
            {
                // Writing Changed directly skips the comparison and raises no event.
                // CameraServer.Open uses this to clear the flag right after construction.
                _changed = value;
            }
        }
        /// <summary>
        /// Gets/Sets id
        /// </summary>
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets/Sets name
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    _changed = true;
                    // The event fires after the new name is stored and only for a real change, so
                    // a handler reading Name sees the new value.
                    if (OnHWDescriptionChanged != null) OnHWDescriptionChanged(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Gets/Sets description
        /// </summary>
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if(_description != value)
                {
                    _description = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets/Sets image link
        /// </summary>
        public string ImageLink
        {
            get
            {
                return _imageLink;
            }
            set
            {
                if(_imageLink != value)
                {
                    _imageLink = value;
                    _changed = true;
                    // ImageLink is the URL that GetImage requests, so subscribers hear of a new
                    // image source. GeneralLink, which GetImage does not use, only sets Changed.
                    if (OnHWDescriptionChanged != null) OnHWDescriptionChanged(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Gets/Sets general link
        /// </summary>
        public string GeneralLink
        {
            get
            {
                return _generalLink;
            }
            set
            {
                if(_generalLink != value)
                {
                    _generalLink = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Get/Sets user name
        /// </summary>
        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                if (_userName != value)
                {
                    _userName = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets/Sets password
        /// </summary>
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets/Sets camera flags 
        /// </summary>
        public int Flags
        {
            get
            {
                return _flags;
            }
            set
            {
                if (_flags != value)
                {
                    _flags = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets or sets value if camera is marked as deleted
        /// </summary>
        public bool Deleted
        {
            get
            {
                // Bit 0x01 set means deleted. For example, Flags = 3 reads as deleted and
                // on-request.
                return ((_flags & 0x01) == 0x01);
            }
            set
            {
                // Comparing with the current state first leaves Changed untouched when the bit
                // already matches. Only bit 0x01 is altered and the other flag bits are kept.
                if (value != Deleted)
                {
                    _changed = true;
                    if (value) _flags |= 0x01;
                    else _flags &= (~0x01);
                }
            }
        }
        /// <summary>
        /// Gets or sets value if camera is marked as continues shoooting or shots on request
        /// </summary>
        public bool ContinuousShooting
        {
            get
            {
                // The meaning is inverted: bit 0x02 clear means continuous shooting, and set means
                // images are taken only on request. With the default Flags of 0x02, a new camera
                // is on-request.
                return ((_flags & 0x02) == 0x00);
            }
            set
            {
                if (value != ContinuousShooting)
                {
                    _changed = true;
                    // Clearing the bit turns continuous shooting on and setting it turns it off.
                    // Neither this property nor Deleted raises OnHWDescriptionChanged.
                    if (value) _flags &= (~0x02);
                    else _flags |= 0x02;
                }
            }
        }
        /// <summary>
        /// Gets/Sets request timeout
        /// </summary>
        public int RequestTimeout
        {
            get
            {
                return _requestTimeout;
            }
            set
            {
                if (_requestTimeout != value)
                {
                    _requestTimeout = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Starts true, so a camera built in code counts as unsaved until the loader resets the
        /// flag after filling it from the database.
        /// </summary>
        private bool _changed = true;
        private int _id;

        private string _name = string.Empty;
        private string _description = string.Empty;
        private string _imageLink = string.Empty;
        private string _generalLink = string.Empty;
        private string _userName = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// The default of 0x02 means not deleted and on-request shooting.
        /// </summary>
        private int _flags = 0x02;
        /// <summary>
        /// Milliseconds. GetImage uses it as the web request timeout and as the stream read and
        /// write timeouts, and CameraThread.Close uses it to size its wait.
        /// </summary>
        private int _requestTimeout = 1500;

        /// <summary>
        /// Default constructor
        /// </summary>
        public Camera()
            : base()
        {
        }
        /// <summary>
        /// Constructs camera class
        /// </summary>
        /// <param name="id">Camera id</param>
        /// <param name="name">Camera name</param>
        /// <param name="description">Camera description</param>
        /// <param name="imageLink">Image link URL</param>
        /// <param name="generalLink">General link URL</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <param name="flags">Camera flags</param>
        /// <param name="requestTimeout">Request timeout</param>
        public Camera(int id, string name, string description, string imageLink, string generalLink, string userName, string password, int flags, int requestTimeout)
        : this()
        {
            // The constructor assigns fields directly, so no change event fires and Changed keeps
            // its initial true. Null strings are stored as given.
            _id = id;
            _name = name;
            _description = description;
            _imageLink = imageLink;
            _generalLink = generalLink;
            _userName = userName;
            _password = password;
            _flags = flags;
            _requestTimeout = requestTimeout;
        }
        /// <summary>
        /// String representaion of class
        /// </summary>
        /// <returns>Camera name, id and image url</returns>
        public override string ToString()
        {
            return string.Format("Camera \"{0}\" (IdCamera = {1}, ImageURL = {2})", _name, _id, _imageLink);
        }
        /// <summary>
        /// Request the image
        /// </summary>
        /// <returns>Bitmap</returns>
        public Bitmap GetImage()
        {
            Bitmap image = null;
            try
            {
                WebRequest request = WebRequest.Create(this.ImageLink);
                request.Timeout = _requestTimeout;

                // Reload forces a fetch from the camera rather than from any cached response, so
                // each call returns a fresh frame.
                request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.Reload);

                // Credentials are attached when at least one of user name or password is
                // non-empty. With both empty, the request is sent without them.
                if ((this.UserName != string.Empty) ||
                    (this.Password != string.Empty))
                {
                    request.Credentials = new NetworkCredential(this.UserName, this.Password);
                }
                // GetResponse blocks up to the request timeout. It throws WebException on a
                // timeout or an HTTP error, which CameraThread catches and logs.
                WebResponse response = request.GetResponse();
                Stream stream = response.GetResponseStream();
                try
                {
                    stream.ReadTimeout = _requestTimeout;
                    stream.WriteTimeout = _requestTimeout;
                    // The Bitmap decodes the image straight from the response stream. The finally
                    // block closes the response and the stream whether decoding succeeds or
                    // throws.
                    image = new Bitmap(stream);
                }
                finally
                {
                    response.Close();
                    stream.Close();
                }
            }
            catch
            {
                // Every exception is rethrown unchanged, so callers see the WebException or the
                // decoding error directly and get no image back.
                throw;
            }
            return image;
        }
    
    }
}
