// Stand-in for the DCI framework with what EntryPoint uses, and for the DCI host (DCIHost).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.gdsbg.easbu.dci.ped;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;
using vs.com.galretro.dds.agsxmpp.client;

namespace vs.com.dalbero.gdsbg.easbu.dci.ped
{
	// from the least to the most verbose
	public enum DCILogLevelEnum { ERROR, WARN, INFO, DEBUG, TRACE }

	public static class DCIProcessLife
	{
		// The host's liveness call; the stand-in host watches nothing, so it does nothing.
		public static void onHeartBeating()
		{
		}
	}
}

namespace vs.com.dalbero.gdsbg.easbu.dci.ped.itf
{
	public interface IDCILog
	{
		void log(DCILogLevelEnum level, String sMessage);
	}
}

namespace vs.com.dalbero.easbg.easbu.dci.ped.itf
{
	public interface IDCIConfiguration
	{
		IDictionary<String, Object> GlobalParamMap { get; }
		DCILogLevelEnum LogLevel { get; }
	}
}

namespace vs.com.dalbero.easbg.easbu.dci.ped.impl
{
	public abstract class DCIApplicationBase
	{
		private IDCILog m_IDCILog;
		private volatile Boolean m_IsStopped = false;

		public DCIApplicationBase(IDCIConfiguration idcic, IDCILog idcil)
		{
			ConfigInfo = idcic;
			m_IDCILog = idcil;
		}

		public IDCIConfiguration ConfigInfo { get; private set; }

		public Boolean IsStopped
		{
			get { return m_IsStopped; }
		}

		public virtual bool init()
		{
			return true;
		}

		public virtual bool start()
		{
			return true;
		}

		// ends the heartbeat loop of start()
		public virtual void stop()
		{
			m_IsStopped = true;
		}

		public void log(DCILogLevelEnum level, String sMessage)
		{
			if (level <= ConfigInfo.LogLevel)
				m_IDCILog.log(level, sMessage);
		}
	}
}

namespace vs.com.dalbero.easbg.easbu.dci.ped.host
{
	public class DCIHost : IDCIConfiguration, IDCILog
	{
		public DCIHost()
		{
			// the settings are the <appSettings> of the program's .config file; "dci.log.level" is the log level
			XElement xeSettings = XDocument.Load(Assembly.GetExecutingAssembly().Location + ".config").Root.Element("appSettings");
			GlobalParamMap = xeSettings.Elements("add").ToDictionary(xe => (String)xe.Attribute("key"), xe => (Object)(String)xe.Attribute("value"));
			LogLevel = Enum.Parse<DCILogLevelEnum>(GlobalParamMap["dci.log.level"].ToString());
		}

		public IDictionary<String, Object> GlobalParamMap { get; private set; }

		public DCILogLevelEnum LogLevel { get; private set; }

		public void log(DCILogLevelEnum level, String sMessage)
		{
			Console.WriteLine("[{0}] {1}", level, sMessage);
		}

		// Ctrl+C calls stop(), which ends start()
		public static void Main()
		{
			DCIHost host = new DCIHost();
			EntryPoint ep = new EntryPoint(host, host);
			ep.init();
			Console.CancelKeyPress += (sender, e) =>
				{
					e.Cancel = true;
					ep.stop();
				};
			ep.start();
		}
	}
}
