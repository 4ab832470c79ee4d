// Stand-in for Spring.NET's context: one context a process, built from the <spring><objects> section
// of the program's .config file; objects are handed out by id.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using Spring.Objects.Factory;

namespace Spring.Objects.Factory
{
	public interface IObjectFactory
	{
		Object this[String sName] { get; }
	}
}

namespace Spring.Context
{
	public interface IApplicationContext : IObjectFactory
	{
	}
}

namespace Spring.Context.Support
{
	public static class ContextRegistry
	{
		private static readonly IApplicationContext m_ctx = new ConfigContext();

		public static IApplicationContext GetContext()
		{
			return m_ctx;
		}

		private class ConfigContext : IApplicationContext
		{
			private Dictionary<String, Object> m_dicObjects = new Dictionary<String, Object>();

			public ConfigContext()
			{
				// each <object id type> is made with its parameterless constructor and each <property name value> is set
				XElement xeObjects = XDocument.Load(Assembly.GetExecutingAssembly().Location + ".config").Root.Element("spring").Element("objects");
				foreach (XElement xeObject in xeObjects.Elements("object"))
				{
					Object obj = Activator.CreateInstance(Type.GetType((String)xeObject.Attribute("type"), true));
					foreach (XElement xeProperty in xeObject.Elements("property"))
					{
						PropertyInfo pi = obj.GetType().GetProperty((String)xeProperty.Attribute("name"));
						pi.SetValue(obj, Convert.ChangeType((String)xeProperty.Attribute("value"), pi.PropertyType));
					}
					m_dicObjects[(String)xeObject.Attribute("id")] = obj;
				}
			}

			public Object this[String sName]
			{
				get { return m_dicObjects[sName]; }
			}
		}
	}
}
