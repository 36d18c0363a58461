/*
 * Maps one input bit of a source station's status frame to a five-byte output command for a target
 * station. Its six byte addresses come from constructor arguments or XML attributes, and
 * GetOutputCommand(byte[]) reads the source bit and passes it to GetOutputCommand(bool), which
 * builds the command.
 */
using System;
using System.Xml;

using APS400.LogFile;



namespace APS400.BindingServices
{
public class APS400BindingRule
{
	private byte _sourceSystemID;
	public byte SourceSystemID
	{
		get { return _sourceSystemID; }
		set { _sourceSystemID = value; }
	}

	private byte _sourceModuleID;
	public byte SourceModuleID
	{
		get { return _sourceModuleID; }
		set { _sourceModuleID = value; }
	}

	private byte _sourceInputID;
	public byte SourceInputID
	{
		get { return _sourceInputID; }
		set { _sourceInputID = value;  }
	}

	private byte _targetSystemID;
	public byte TargetSystemID
	{
		get { return _targetSystemID; }
		set { _targetSystemID = value;  }
	}

	private byte _targetModuleID;
	public byte TargetModuleID
	{
		get { return _targetModuleID; }
		set { _targetModuleID = value;  }
	}

	private byte _targetOutputID;
	public byte TargetOutputID
	{
		get { return _targetOutputID; }
		set { _targetOutputID = value;  }
	}
	
	public APS400BindingRule(byte sourceSystemID,byte sourceModuleID,byte sourceInputID,
		byte targetSystemID,byte targetModuleID,byte targetOutputID)
	{
		_sourceSystemID = sourceSystemID;
		_sourceModuleID = sourceModuleID;
		_sourceInputID = sourceInputID;
		_targetSystemID = targetSystemID;
		_targetModuleID = targetModuleID;
		_targetOutputID = targetOutputID;
	}

	/// <summary>
	/// Any parse failure from LoadConfigurationNode propagates to the caller, so no half-configured
	/// rule is returned.
	/// </summary>
	public APS400BindingRule(XmlNode cfg)
	{
		try
		{
			LoadConfigurationNode(cfg);
		}
		catch
		{
			throw;
		}
		
	}

	public byte[] GetOutputCommand(byte[] sourceSystemStatus)
	{
		bool sourceInputStatus;

		if( SourceModuleID == 0 )
		{
			// Module 0 reads byte 2 with a one-based input number, e.g. SourceInputID 3 tests mask
			// 4.
			sourceInputStatus = (sourceSystemStatus[ 2 ] & ( 1 << (SourceInputID - 1 ) )) != 0;
		}
		else
			if( SourceModuleID > 0 && SourceModuleID <= 64 )
			{
				// Modules 1 to 64 sit at byte SourceModuleID + 9 with a zero-based bit, e.g.
				// module 3, input 2 tests mask 4 in byte 12; any other module number yields an
				// empty command.
				sourceInputStatus = (sourceSystemStatus[ SourceModuleID + 8 + 1] & ( 1 << SourceInputID) ) != 0;
			}

			else return new byte[0];

		return GetOutputCommand( sourceInputStatus );

	}

	public byte[] GetOutputCommand(bool sourceInputStatus)
	{
		// Layout is target station, the character 'F', target module, target output, then 1 for a
		// set input or 0 for a clear one.
		byte[] result = new byte[5];

		result[ 0 ] = _targetSystemID;
		result[ 1 ] = (byte)'F';
		result[ 2 ] = _targetModuleID;
		result[ 3 ] = _targetOutputID;
		result[ 4 ] = sourceInputStatus ? ((byte)(1)) : ((byte)0);

		return result;
	}

	public void LoadConfigurationNode(XmlNode cfg)
	{
		try
		{
			// A missing attribute keeps the field's current value; Byte.Parse throws on text that
			// is not a number from 0 to 255, and that exception reaches the caller.
			if(cfg.Attributes[ "SourceSystemID" ]!=null)
			{
				_sourceSystemID = Byte.Parse( cfg.Attributes["SourceSystemID"].Value );
			}

			if(cfg.Attributes[ "SourceModuleID" ]!=null)
			{
				_sourceModuleID = Byte.Parse(cfg.Attributes["SourceModuleID"].Value);
			}

			if(cfg.Attributes[ "SourceInputID" ]!=null)
			{
				_sourceInputID = Byte.Parse(cfg.Attributes["SourceInputID"].Value);
			}

			if(cfg.Attributes[ "TargetSystemID" ]!=null)
			{
				_targetSystemID = Byte.Parse(cfg.Attributes["TargetSystemID"].Value);
			}

			if(cfg.Attributes[ "TargetModuleID" ]!=null)
			{
				_targetModuleID = Byte.Parse(cfg.Attributes["TargetModuleID"].Value);
			}

			if(cfg.Attributes[ "TargetOutputID" ]!=null)
			{
				_targetOutputID = Byte.Parse(cfg.Attributes["TargetOutputID"].Value);
			}
		}
		catch
		{
			throw;
		}
	}

}
}
