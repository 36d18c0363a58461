/*
 * Keeps a list of Access entries and chooses one for a client by comparing address text, treating
 * an entry whose address is IPAddress.None as the default. A loopback client without its own entry
 * gets a new Access that copies the default's logging flags, and any other unmatched client gets
 * the default, or an empty Access if there is none.
 */
using System.Collections.Generic;
using System.Net;

namespace APS400.TCPCS
{
	public class AccessTable
	{
		private List<Access> _entries = new List<Access>();

		public AccessTable()
		{
		}

		public void Add(Access access)
		{
			_entries.Add(access);
		}

    public int Count
    {
      get { return _entries.Count; }
    }

    public Access GetEntry (IPAddress address)
		{
			Access found = null;
			Access def = null;

			// Each match overwrites the previous one, so when addresses repeat, the last entry
			// added wins.
			foreach(Access access in _entries) 
			{
				if(access.ClientIPAddress.ToString() == address.ToString()) 
				{
					found = access;
				}
	      
				if(access.ClientIPAddress.ToString() == IPAddress.None.ToString()) 
				{
					def = access;
				}
			}

			if(found == null) 
			{
				if(address.ToString() == IPAddress.Loopback.ToString()) 
				{
					// special Access for loopback
					found = new Access();
					found.ClientIPAddress = IPAddress.Loopback;
					if( def != null ) 
					{
						found.Log = def.Log;
						found.LogFECommands = def.LogFECommands;
					}
					return found;
				} 
				else if(def != null) 
				{
					return def; // could not find a specified Access,
	                            // return default access
				} 
				else 
				{
					return new Access(); // No Entry's in tcptable, return new, empty Access object
				}
			}
			return found;
		}
	}
}
