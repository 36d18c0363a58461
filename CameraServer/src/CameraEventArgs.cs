using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace CameraServer
{
    /// <summary>
    /// Camera Event arguments
    /// </summary>
    public class CameraEventArgs
    {
        /// <summary>
        /// Defaults to creation time. The on-request path never sets it, so there it is the moment
        /// just after the image was fetched.
        /// </summary>
        private DateTime _dateTime = DateTime.Now;
        private long _eventId;
        private long _imageId;
        private int _ruleId;
        private string _cameraName = string.Empty;
        private Bitmap _bitmap;
        private byte[] _bitmapData = new byte[0];
        /// <summary>
        /// Gets or sets camera event id
        /// </summary>
        public long EventId
        {
            get
            {
                return _eventId;
            }
            set
            {
                _eventId = value;
            }
        }
        /// <summary>
        /// Gets or sets the id of saved image
        /// </summary>
        public long ImageId
        {
            get
            {
                return _imageId;
            }
            set
            {
                _imageId = value;
            }
        }
        /// <summary>
        /// Gets or sets the rule id
        /// </summary>
        public int RuleId
        {
            get
            {
                return _ruleId;
            }
            set
            {
                _ruleId = value;
            }
        }
        /// <summary>
        /// Gets or sets event DateTima
        /// </summary>
        public DateTime DateTime
        {
            get
            {
                return _dateTime;
            }
            set
            {
                _dateTime = value;
            }
        }
        /// <summary>
        /// Gets or sets event image
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                return _bitmap;
            }
            set
            {
                // The value must not be null, since Save is called on it. The image is encoded
                // once as JPEG into BitmapData, which CameraServer stores in the database.
                _bitmap = value;
                MemoryStream stream = new MemoryStream();
                _bitmap.Save(stream, ImageFormat.Jpeg);
                _bitmapData = new byte[stream.Length];
                stream.Position = 0;
                stream.Read(_bitmapData, 0, _bitmapData.Length);
                stream.Close();
            }
        }
        /// <summary>
        /// Gets or sets camera name
        /// </summary>
        public string CameraName
        {
            get
            {
                return _cameraName;
            }
            set
            {
                _cameraName = value;
            }
        }
        /// <summary>
        /// Gets or sets image from stream bytearray
        /// </summary>
        public byte[] BitmapData
        {
            get
            {
                return _bitmapData;
            }
            set
            {
                // The array is copied, so later changes to the caller's array do not alter the
                // stored data. The bitmap is decoded from that copy.
                _bitmapData = new byte[value.Length];
                value.CopyTo(_bitmapData, 0);
                // A Bitmap built from a stream needs that stream for as long as the bitmap is
                // used, so it is not closed here.
                MemoryStream ms = new MemoryStream(_bitmapData.Length);
                ms.Write(_bitmapData, 0, _bitmapData.Length);
                ms.Position = 0;
                _bitmap = new Bitmap(ms);
            }
        }
        /// <summary>
        /// Constructor 
        /// </summary>
        public CameraEventArgs()
            : base()
        {
        }
    }
}
