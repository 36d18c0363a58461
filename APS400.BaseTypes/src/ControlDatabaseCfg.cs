/*
 * Extends the system database settings with an Enabled switch, stored as one more attribute on the
 * same XML element, which the constructor names ControlDatabase.
 */
using System;
using System.Xml;
using System.ComponentModel;

namespace APS400.BaseTypes
{
    /// <summary>
    /// Configuration of the Control database.
    /// </summary>
    public class ControlDatabaseCfg : SystemDatabaseCfg
    {
        #region Properties

        [System.ComponentModel.Category("General")]
        [System.ComponentModel.Description("Enables to activate User Events from the ControlDatabase. This " +
             "method is used by web applications. Do not enable it if no such application is used.")]
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    Changed = true;
                }
            }
        }

        #endregion

        #region Constructor

        public ControlDatabaseCfg()
        {
            // Replaces the base element name, so the base SaveCfg writes a ControlDatabase
            // element.
            _nodeName = "ControlDatabase";
        }

        #endregion

        #region Methods

        public override bool LoadCfg(System.Xml.XmlNode n)
        {
            // The base reads the ConnectionString attribute; its result is not checked, and this
            // method returns true whatever the node's name.
            base.LoadCfg(n);
            if (n.Attributes["Enabled"] != null)
            {
                // Written straight into the field, so no OnChanged fires; text that does not parse
                // sets false.
                Boolean.TryParse(n.Attributes["Enabled"].Value, out _enabled);
            }
            Changed = false;
            return true;
        }

        public override XmlElement SaveCfg(XmlDocument doc)
        {
            // The base builds the element with ConnectionString, and Enabled is added beside it.
            XmlElement sett = base.SaveCfg(doc);
            sett.SetAttribute("Enabled", _enabled.ToString());
            Changed = false;
            return sett;
        }

        public override string ToString()
        {
            return "Control database";
        }

        #endregion

        #region Private data members

        bool _enabled;

        #endregion
    }
}
