// Stand-in for agsXMPP: an XMPP client over plain TCP (SASL PLAIN, binding, session) with what EntryPoint
// uses. It ignores the Use*/Auto* settings and raises no roster, OnClose or OnSocketError events.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using agsXMPP.net;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.Xml.Dom;

namespace agsXMPP
{
	public enum XmppConnectionState { Disconnected, Connecting, Connected, Authenticating, Authenticated, Binding, Binded, StartSession, SessionStarted }

	public delegate void ObjectHandler(object sender);
	public delegate void ErrorHandler(object sender, Exception ex);
	public delegate void XmppConnectionStateHandler(object sender, XmppConnectionState state);

	public class Jid
	{
		private String m_sResource;

		public Jid(String sUser, String sServer, String sResource)
		{
			User = sUser;
			Server = sServer;
			m_sResource = sResource;
		}

		// parses "user@server/resource", in which user and resource may be missing
		public Jid(String sJid)
		{
			String[] asJid = sJid.Split('/', 2);
			String[] asBare = asJid[0].Split('@');
			User = asBare.Length > 1 ? asBare[0] : null;
			Server = asBare[asBare.Length - 1];
			m_sResource = asJid.Length > 1 ? asJid[1] : null;
		}

		public String User { get; private set; }

		public String Server { get; private set; }

		public override String ToString()
		{
			return (User == null ? "" : User + "@") + Server + (m_sResource == null ? "" : "/" + m_sResource);
		}
	}

	public class XmppClientConnection
	{
		public delegate void RosterHandler(object sender, RosterItem item);

		public event MessageHandler OnMessage;
		public event PresenceHandler OnPresence;
		public event ObjectHandler OnLogin, OnClose, OnRosterStart, OnRosterEnd;
		public event RosterHandler OnRosterItem;
		public event ErrorHandler OnSocketError;
		public event XmppConnectionStateHandler OnXmppConnectionStateChanged;

		public String Server;
		public int Port = 5222;
		public Boolean UseStartTLS, AutoAgents, AutoPresence, AutoRoster, AutoResolveConnectServer;

		private TcpClient m_tcp = new TcpClient();
		private Stream m_stream;
		private XmlReader m_xr;
		private Boolean m_IsClosed = false;

		public XmppClientConnection(SocketConnectionType sct)
		{
		}

		public Boolean Authenticated { get; private set; }

		public XmppConnectionState XmppConnectionState { get; private set; }

		// logs in on a background thread; the server assigns the resource
		public void Open(String sUser, String sPassword)
		{
			SetState(XmppConnectionState.Connecting);
			new Thread(() => Run(sUser, sPassword)) { IsBackground = true }.Start();
		}

		public void Send(Element e)
		{
			Write(e.ToString());
		}

		private void Write(String s)
		{
			byte[] ab = Encoding.UTF8.GetBytes(s);
			lock (this)
			{
				if (m_IsClosed || m_stream == null)
					throw new IOException("the XMPP connection is closed");
				m_stream.Write(ab, 0, ab.Length);
			}
		}

		// Disconnected is raised even when the connection already was closed
		public void Close()
		{
			Closed(null);
		}

		// ex is null for Close(), after which the end of the connection raises nothing more
		private void Closed(Exception ex)
		{
			lock (this)
			{
				if (m_IsClosed && ex != null)
					return;
				m_IsClosed = true;
				m_tcp.Close();
			}
			SetState(XmppConnectionState.Disconnected);
		}

		private void Run(String sUser, String sPassword)
		{
			try
			{
				m_tcp.Connect(Server, Port);
				m_stream = m_tcp.GetStream();
				SetState(XmppConnectionState.Connected);
				OpenStream();
				SetState(XmppConnectionState.Authenticating);
				String sAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + sUser + "\0" + sPassword));
				// A rejected login ends here in Disconnected through Closed, with no
				// authentication-error event, unlike agsXMPP, which raises OnAuthError.
				if (Request(new XElement(XName.Get("auth", "urn:ietf:params:xml:ns:xmpp-sasl"), new XAttribute("mechanism", "PLAIN"), sAuth)).Name.LocalName != "success")
					throw new IOException("XMPP authentication failed");
				Authenticated = true;
				SetState(XmppConnectionState.Authenticated);
				OpenStream();
				SetState(XmppConnectionState.Binding);
				Iq("bind", "urn:ietf:params:xml:ns:xmpp-bind");
				SetState(XmppConnectionState.Binded);
				SetState(XmppConnectionState.StartSession);
				Iq("session", "urn:ietf:params:xml:ns:xmpp-session");
				SetState(XmppConnectionState.SessionStarted);
				OnLogin?.Invoke(this);
				while (true)
				{
					XElement xe = Next();
					// Stanzas other than message and presence, iq among them, are dropped unread;
					// agsXMPP raises OnIq for them.
					if (xe.Name.LocalName == "message")
						OnMessage?.Invoke(this, new Message(xe));
					else if (xe.Name.LocalName == "presence")
						OnPresence?.Invoke(this, new Presence(xe));
				}
			}
			catch (Exception ex)
			{
				Closed(ex);
			}
		}

		private void SetState(XmppConnectionState state)
		{
			XmppConnectionState = state;
			OnXmppConnectionStateChanged?.Invoke(this, state);
		}

		// opens the stream to Server and reads its features
		private void OpenStream()
		{
			Write("<stream:stream xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0' to='" + Server + "'>");
			m_xr = XmlReader.Create(m_stream);
			Next();
		}

		private void Iq(String sName, String sNamespace)
		{
			Request(new XElement("iq", new XAttribute("type", "set"), new XAttribute("id", sName), new XElement(XName.Get(sName, sNamespace))));
		}

		// sends the element and reads the answer
		private XElement Request(XElement xeRequest)
		{
			Write(xeRequest.ToString(SaveOptions.DisableFormatting));
			XElement xe = Next();
			if ((String)xe.Attribute("type") == "error")
				throw new IOException("XMPP request failed: " + xe);
			return xe;
		}

		// reads the next stanza; ReadSubtree keeps the reader from waiting for bytes past it
		private XElement Next()
		{
			while (m_xr.Read())
			{
				if (m_xr.NodeType == XmlNodeType.Element && m_xr.Depth == 1)
				{
					using (XmlReader xr = m_xr.ReadSubtree())
						return XElement.Load(xr);
				}
			}
			throw new EndOfStreamException("the XMPP stream has ended");
		}
	}
}

namespace agsXMPP.net
{
	public enum SocketConnectionType { Direct }
}

namespace agsXMPP.protocol.iq.roster
{
	public class RosterItem
	{
	}
}

namespace agsXMPP.Xml.Dom
{
	// an XML element that writes itself as the stanza's XML
	public class Element
	{
		protected XElement m_xe;

		protected Element(XElement xe)
		{
			m_xe = xe;
		}

		public Jid From
		{
			get { return new Jid((String)m_xe.Attribute("from")); }
		}

		public override String ToString()
		{
			return m_xe.ToString(SaveOptions.DisableFormatting);
		}
	}
}

namespace agsXMPP.protocol.client
{
	public enum MessageType { chat }
	public enum ShowType { chat }
	public enum PresenceType { available, unavailable, subscribe, subscribed, unsubscribe, unsubscribed, probe, error }

	public delegate void MessageHandler(object sender, Message msg);
	public delegate void PresenceHandler(object sender, Presence pres);

	public class Message : Element
	{
		// a null sBody makes a message without body
		public Message(Jid to, MessageType type, String sBody)
			: base(new XElement("message", new XAttribute("to", to), new XAttribute("type", type), sBody == null ? null : new XElement("body", sBody)))
		{
		}

		internal Message(XElement xe)
			: base(xe)
		{
		}

		// null when the stanza has none
		public String Body
		{
			get { return m_xe.Elements().FirstOrDefault(xe => xe.Name.LocalName == "body")?.Value; }
		}
	}

	public class Presence : Element
	{
		public Presence(ShowType show, String sStatus)
			: base(new XElement("presence", new XElement("show", show), new XElement("status", sStatus)))
		{
		}

		internal Presence(XElement xe)
			: base(xe)
		{
		}

		// "available" is a presence without type
		public PresenceType Type
		{
			get { return m_xe.Attribute("type") == null ? PresenceType.available : Enum.Parse<PresenceType>((String)m_xe.Attribute("type")); }
			set { m_xe.SetAttributeValue("type", value == PresenceType.available ? null : value); }
		}
	}
}
