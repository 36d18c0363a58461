/*
 * Holds binding rules read from XML and turns station status frames into output commands delivered
 * through the OnBindingServiceCommand event. LoadConfigurationNode must run first: it reads the
 * Enabled flag and, only when enabled, builds one rule per BindingRule child. SystemStatusChanged
 * then checks each rule whose source station matches the frame and raises the event for every
 * non-empty command.
 */
using System;
using System.Collections.Generic;

using System.Xml;

using APS400.BaseTypes;
using APS400.LogFile;

namespace APS400.BindingServices
{
public class APS400BindingService
{
	private APS400.BaseTypes.ClientCommandEvent _bindingServiceCommand;
	public event APS400.BaseTypes.ClientCommandEvent OnBindingServiceCommand
	{
		// Lock-free subscribe retries the combine until no other thread has swapped the handler
		// list between the read and the CompareExchange.
		add
		{
			ClientCommandEvent currentEventHandlers = _bindingServiceCommand;
			ClientCommandEvent previousEventHandlers;
			do {
				previousEventHandlers = currentEventHandlers;
				ClientCommandEvent combinedEventHandlers = (ClientCommandEvent)System.Delegate.Combine(
					previousEventHandlers, value);

				currentEventHandlers = System.Threading.Interlocked.CompareExchange(
					ref _bindingServiceCommand, combinedEventHandlers, previousEventHandlers);

			} while (((object)currentEventHandlers != (object)previousEventHandlers));
		}
		remove
		{
			ClientCommandEvent currentEventHandlers = _bindingServiceCommand;
			ClientCommandEvent previousEventHandlers;
			do {
				previousEventHandlers = currentEventHandlers;
				ClientCommandEvent combinedEventHandlers = (ClientCommandEvent)System.Delegate.Remove(
					previousEventHandlers, value);

				currentEventHandlers = System.Threading.Interlocked.CompareExchange(
					ref _bindingServiceCommand, combinedEventHandlers, previousEventHandlers);

			} while (((object)currentEventHandlers != (object)previousEventHandlers));
		}
	}
	
	/// <summary>
	/// Guarded by locking the list itself, both when rules are added and when they are scanned.
	/// </summary>
	private List<APS400BindingRule> _bindingRules = new List<APS400BindingRule>();
	private APS400.LogFile.APS400LogFile _logFile;
	private bool _enabled;
		
	public APS400BindingService(APS400.LogFile.APS400LogFile logFile)
		{
		_logFile = logFile;
		}

	
	public void LoadConfigurationNode(XmlNode cfg)
	{
		try
		{
		// Enabled defaults to false; an unparsable value is logged and loading continues with the
		// previous flag.
		if(cfg.Attributes[ "Enabled" ] != null)
			{
			_enabled = Boolean.Parse( cfg.Attributes[ "Enabled" ].Value );
			}
		}
		catch(Exception e)
		{
		_logFile.Add(new APS400LogItem( EventLevel.Error,this,
			String.Format( "Invalid configuration \"{0}\"" , e.Message ) ));
		}

		if( _enabled )
		{
		foreach( XmlNode xSubNode in cfg.ChildNodes )
			if( xSubNode.Name == "BindingRule" )
			{
				try
				{
				// A rule that fails to parse is logged and skipped, so the remaining rules still
				// load.
				APS400BindingRule xRule = new APS400BindingRule( xSubNode );
				lock( _bindingRules )
				{
				_bindingRules.Add( xRule );
				}
				}
				catch(Exception e)
				{
					_logFile.Add(new APS400LogItem( EventLevel.Error,this,
						String.Format( "Invalid binding rule configuration \"{0}\"" , e.Message ) ));
				}
			}

		_logFile.Add(new APS400LogItem( EventLevel.Information, this,String.Format( "Binding services - enabled, " +
			"{0} rule(s) loaded.",_bindingRules.Count)));
		}
	}

	public void SystemStatusChanged(byte[] data)
	{
		if( _enabled )
		{
		// Byte 1 of the frame is the sending station, matched against each rule's SourceSystemID.
		byte txStationNumber = data[ 1 ];
		byte[] txCmd;

		lock( _bindingRules )
		{
		foreach(APS400BindingRule rule in _bindingRules)
			if( rule.SourceSystemID == txStationNumber )
			{
				txCmd = rule.GetOutputCommand( data );
				if( txCmd.Length > 0 && _bindingServiceCommand != null)
				{
					// Handlers run synchronously while the rule list lock is held, once per
					// matching rule.
					_bindingServiceCommand(this,txCmd);
				}
			}
		}
		}
	}
}
}
