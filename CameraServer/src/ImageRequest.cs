using System;
using APS400.DeviceInterface;

namespace CameraServer
{
    /// <summary>
    /// Rule request class
    /// </summary>
    public class ImageRequest
    {
        private CameraRule _rule = null;
        /// <summary>
        /// Gets Rule
        /// </summary>
        public CameraRule Rule
        {
            get
            {
                return _rule;
            }
        }
        Event _event = null;
        /// <summary>
        /// Gets DeviceInterface.Event
        /// </summary>
        public Event Event
        {
            get
            {
                return _event;
            }
        }
        private DateTime _getDateTime = DateTime.Now;
        /// <summary>
        /// Gets suitable time when foto gets
        /// </summary>
        public DateTime GetDateTime
        {
            get
            {
                return _getDateTime;
            }
        }
        /// <summary>
        /// Constructs ImageRequest
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="ev"></param>
        public ImageRequest(CameraRule rule, Event ev)
        {
            _rule = rule;
            _event = ev;
            // The due time is the event's own timestamp plus the rule delay in seconds. For
            // example, an event at 08:15:30 with Delay 5 gives 08:15:35, and a negative delay
            // gives a time before the event.
            _getDateTime = _event.EventDateTime.AddSeconds(_rule.Delay);
        }
        /// <summary>
        /// String representation of class
        /// </summary>
        /// <returns>CameraID, RuleID, dateTime</returns>
        public override string ToString()
        {
            return string.Format("Image request \"{3}\" (CameraId={0}, Rule Id = {1}, DateTime = {2})", _rule.IdCamera.ToString(), _rule.Id.ToString(), _getDateTime.ToString("yyyy-MM-dd HH:mm:ss"), _rule.Name);
        }
    }
}
