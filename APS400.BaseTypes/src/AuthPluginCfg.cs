/*
 * Holds the settings for loading an authorization plugin and a service mode, and round-trips them
 * through the attributes of one XML element. Each property setter stores a differing value and
 * sets Changed, whose setter raises OnChanged only when set to true. LoadCfg and SaveCfg write or
 * read the fields directly and then clear Changed, so loading or saving leaves the object
 * unchanged without firing the event. Derived classes can rename the element through _nodeName,
 * which both methods use.
 */
using System;
using System.Xml;
using System.ComponentModel;

namespace APS400.BaseTypes
{
    /// <summary>
    /// Configuration of the authorization plugin.
    /// </summary>
    public class AuthPluginCfg : IChanged
    {
        #region Events

        /// <summary>
        /// Raised by the Changed setter each time it is set to true, even when it was already true.
        /// </summary>
        public event EventHandler OnChanged;

        #endregion

        #region Properties
 
        /// <summary>
        /// Enables or disables tchanged state.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool Changed
        {
            get { return _changed; }
            set
            {
                // Setting false only clears the flag, so listeners are told of edits but not of
                // loads or saves.
                _changed = value;
                if ((_changed) && (OnChanged != null))
                {
                    OnChanged(this, EventArgs.Empty);
                }
            }
        }

        [System.ComponentModel.Category("Authorization Plugin")]
        [System.ComponentModel.Description("File name of the class library.")]
        public string ClassLibraryFileName
        {
            get { return _classLibraryFileName; }
            set
            {
                if (_classLibraryFileName != value)
                {
                    _classLibraryFileName = value;
                    Changed = true;
                }
            }
        }
 
        [System.ComponentModel.Category("Authorization Plugin")]
        [System.ComponentModel.Description("Class name (must implement the IAuthServices interface).")]
        public string ClassName
        {
            get { return _className; }
            set
            {
                if (value != _className)
                {
                    _className = value;
                    Changed = true;
                }
            }
        }

        [System.ComponentModel.Category("ServiceMode")]
        [System.ComponentModel.Description("If enabled, the ServiceModeResponse value will be returned to each request.")]
        public bool ServiceModeEnabled
        {
            get { return _serviceModeEnabled; }
            set 
            { 
                if(value != _serviceModeEnabled)
                {
                    _serviceModeEnabled = value;
                    Changed = true;
                } 
            }
        }

        [System.ComponentModel.Category("ServiceMode")]
        [System.ComponentModel.Description("Value of all responses in service mode.")]
        public int ServiceModeResponse 
        {
            get { return _serviceModeResponse; } 
            set 
            { 
                // Only 1, 2 or 3 is stored; any other value, or the current one, is ignored
                // without marking the object changed.
                if (value != _serviceModeResponse && value > 0 && value < 4)
                {
                    _serviceModeResponse = value;
                    Changed = true;
                }
            } 
        }

        #endregion

        #region Methods

        public virtual bool LoadCfg(XmlNode n)
        {
            // A node with another name leaves every field as it was and returns false.
            if(n.Name == _nodeName)
            {
                if (n.Attributes["ClassLibraryFileName"] != null) {
                    _classLibraryFileName = n.Attributes["ClassLibraryFileName"].Value;
                }
                if (n.Attributes["ClassName"] != null) {
                    _className = n.Attributes["ClassName"].Value;
                }
                if (n.Attributes["ServiceModeEnabled"] != null)
                {
                    // If the text does not parse, TryParse writes false here, replacing the
                    // earlier value.
                    bool.TryParse(n.Attributes["ServiceModeEnabled"].Value, out _serviceModeEnabled);
                }
                if (n.Attributes["ServiceModeResponse"] != null)
                {
                    // Stored as read, without the 1 to 3 check of the property setter; a failed
                    // parse writes 0.
                    int.TryParse(n.Attributes["ServiceModeResponse"].Value, out _serviceModeResponse);
                }
                Changed = false;
                return true;
            }
            return false;
        }

        public virtual XmlElement SaveCfg(XmlDocument doc)
        {
            // The element is created but not attached to doc; the caller must append it.
            XmlElement root = doc.CreateElement(_nodeName);
            root.SetAttribute("ClassLibraryFileName", _classLibraryFileName);
            root.SetAttribute("ClassName", _className);
            root.SetAttribute("ServiceModeEnabled", _serviceModeEnabled.ToString());
            root.SetAttribute("ServiceModeResponse", _serviceModeResponse.ToString());
            // Saving clears the flag without raising OnChanged.
            Changed = false;

            return root;
        }

        #endregion

        #region Private data members

        protected bool _changed;
        private bool _serviceModeEnabled;
        private string _classLibraryFileName = string.Empty;
        private string _className = string.Empty;
        private int _serviceModeResponse = 10;
        /// <summary>
        /// Element name matched by LoadCfg and written by SaveCfg; derived classes may replace it.
        /// </summary>
        protected string _nodeName = "OnlineAuthorizationPlugin";

        #endregion
    }
}
