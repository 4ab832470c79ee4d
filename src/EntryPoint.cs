/*
 * Bridges a RabbitMQ input queue to an XMPP chat account. Each message read from the queue, either
 * through the string callback registered in the constructor or through HandleBasicDeliver, is sent
 * as a chat message to one fixed recipient. Until the XMPP session is ready, messages wait in a
 * synchronized queue, which is emptied when a presence stanza arrives. Connection state changes
 * drive one shared timer that rebuilds the connection after drops or stalled connects. The host
 * calls init, then start, which blocks in a heartbeat loop until stopped, then stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading;
using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.dalbero.gdsbg.easbu.dci.ped;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;
using RabbitMQ.Client;
using vs.com.galretro.dds.rabbitmq.client.itf;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.net;
using agsXMPP.Xml.Dom;
using System.Net.Sockets;
using RabbitMQ.Client.Events;

namespace vs.com.galretro.dds.agsxmpp.client 
{
    /// <summary>
    /// Of the IBasicConsumer members, only HandleBasicDeliver does any work; the others are empty
    /// or return null.
    /// </summary>
    public class EntryPoint : DCIApplicationBase, vs.com.galretro.dds.agsxmpp.client.itf.IAgsXMPPClient, IBasicConsumer
    {
        private Jid m_jidFrom;
        private Jid m_jidTo;
        private XmppClientConnection m_xmppCon;
        private String m_sXMPPServerAdr;        // XMPP server address
        private String m_sXMPPClientAccountFrom; // XMPP client account ID for message sending
        private String m_sXMPPClientAccountFromPassword; // XMPP client account ID password for message sending
        private String m_sXMPPClientAccountTo; // XMPP client account ID for message receiving
        /// <summary>
        /// Holds the "host:port" setting split on ':'. Index 0 is the host, which is also the
        /// default domain for accounts written without '@'. Index 1 is the port.
        /// </summary>
        private String[] m_asXMPPServerAdr;              // XMPP server address array
        private String m_sRabbitMQClientInput;  // RabbitMQClient input queue
		private Thread m_thdMQ;
		private IRabbitMQClient m_IRabbitMQClient; // RabbitMQClient reference
		/// <summary>
		/// Holds either the reconnect watchdog or the connect timeout, never both. Null means no
		/// timer is running, and it is read and assigned under lock(this).
		/// </summary>
		private volatile Timer m_tmrReconnect = null;
		private volatile Boolean m_IsXMPPReady = false;  // XMPP connection is established and authenticated is OK.
		/// <summary>
		/// Its SyncRoot is locked around every ready check, send and flush, so queued messages are
		/// not overtaken by new ones.
		/// </summary>
		private Queue m_quesNotSentMsg = Queue.Synchronized(new Queue());   // assured not sent messages

		public EntryPoint(vs.com.dalbero.easbg.easbu.dci.ped.itf.IDCIConfiguration idcic, vs.com.dalbero.gdsbg.easbu.dci.ped.itf.IDCILog idcil)
			: base(idcic, idcil)
		{
			// DCI entries
			m_sRabbitMQClientInput = ((Dictionary<String, Object>)idcic.GlobalParamMap)["rabbitmq.client.input"].ToString();
			m_sXMPPServerAdr = ((Dictionary<String, Object>)idcic.GlobalParamMap)["xmpp.server.address"].ToString();
			m_sXMPPClientAccountFrom = ((Dictionary<String, Object>)idcic.GlobalParamMap)["xmpp.client.account.from"].ToString();
			m_sXMPPClientAccountFromPassword = ((Dictionary<String, Object>)idcic.GlobalParamMap)["xmpp.client.account.from.password"].ToString();
			m_sXMPPClientAccountTo = ((Dictionary<String, Object>)idcic.GlobalParamMap)["xmpp.client.account.to"].ToString();

			// For example "host:5222" becomes {"host", "5222"}. A value without ':' leaves no
			// port, and setupXMPPService then fails on index 1.
			m_asXMPPServerAdr = m_sXMPPServerAdr.Split(':');

			// Account format rules: "bob" gives user bob at the server host with resource "/",
			// "bob@dom" gives domain dom with resource "/", and "bob@dom,res" gives domain dom
			// with resource res. The resource comes after a comma, not a slash.
			String[] asAccount = m_sXMPPClientAccountFrom.Split('@');
			m_jidFrom = null;
            if (asAccount.Length == 1)
				m_jidFrom = new Jid(asAccount[0], m_asXMPPServerAdr[0], "/");
			else
			{
				String[] asServerResource = asAccount[1].Split(',');
				if (asServerResource.Length == 1)
					m_jidFrom = new Jid(asAccount[0], asAccount[1], "/");
				else
					m_jidFrom = new Jid(asAccount[0], asServerResource[0], asServerResource[1]);
			}

			// The recipient is parsed with the same three rules as the sender.
			asAccount = m_sXMPPClientAccountTo.Split('@');
			m_jidTo = null;
			if (asAccount.Length == 1)
				m_jidTo = new Jid(asAccount[0], m_asXMPPServerAdr[0], "/");
			else
			{
				String[] asServerResource = asAccount[1].Split(',');
				if (asServerResource.Length == 1)
					m_jidTo = new Jid(asAccount[0], asAccount[1], "/");
				else
					m_jidTo = new Jid(asAccount[0], asServerResource[0], asServerResource[1]);
			}

			// Registered before the XMPP connection is opened. Messages that arrive this early are
			// queued, because m_IsXMPPReady is still false.
			this.IRabbitMQClient.BasicGetStringAsync(m_sRabbitMQClientInput, null, (sMsgAsync) =>
				{
					try
					{
						sendXMPPMessage(m_jidTo, sMsgAsync);
					}
					catch (System.IO.IOException)
					{
						// the message is saved for later retransmission.
						m_quesNotSentMsg.Enqueue(sMsgAsync);
					}
				});

			//  带认证的Socket通讯
			setupXMPPService();

			return;
		}

		/// <summary>
		/// An IOException from Send is not caught here. It reaches the callers, which then queue
		/// the message outside the lock.
		/// </summary>
		private void sendXMPPMessage(Jid jidTo, String sMsg)
		{
			lock (m_quesNotSentMsg.SyncRoot)
			{
				if (m_IsXMPPReady)
				{
					m_xmppCon.Send(new agsXMPP.protocol.client.Message(jidTo, agsXMPP.protocol.client.MessageType.chat, sMsg));
					if (base.ConfigInfo.LogLevel >= vs.com.dalbero.gdsbg.easbu.dci.ped.DCILogLevelEnum.TRACE)
						System.Console.WriteLine("message is sent to XMPP service: message = {0}", sMsg);
				}
				else
				{
					// the message is saved for later retransmission.
					m_quesNotSentMsg.Enqueue(sMsg);
				}
			}
			return;
		}

		/// <summary>
		/// The stanza sent is always available, with show chat and status "Online", whatever
		/// arguments are passed in.
		/// </summary>
		private void setPresence(ShowType st, string sShowStatus, PresenceType pt)
		{
			agsXMPP.protocol.client.Presence p = new agsXMPP.protocol.client.Presence(ShowType.chat, "Online");
			p.Type = PresenceType.available;

			m_xmppCon.Send(p);
			return;
		}

		/// <summary>
		/// Builds a new connection, wires its handlers and opens it. It runs from the constructor
		/// and again from the reconnect watchdog, and each run replaces m_xmppCon.
		/// </summary>
		private void setupXMPPService()
		{
			m_xmppCon = new XmppClientConnection(SocketConnectionType.Direct);
			m_xmppCon.Server = m_asXMPPServerAdr[0];
			// int.Parse throws FormatException if the port text is not numeric.
			m_xmppCon.Port = int.Parse(m_asXMPPServerAdr[1]);
			// check the connection parameters
			m_xmppCon.UseStartTLS = true;
			m_xmppCon.AutoAgents = false;
			m_xmppCon.AutoPresence = true;
			m_xmppCon.AutoRoster = true;
			m_xmppCon.AutoResolveConnectServer = true;

			m_xmppCon.OnMessage += new agsXMPP.protocol.client.MessageHandler((object sender, agsXMPP.protocol.client.Message msg) =>
				{
					// Stanzas without a body are skipped. Incoming messages are only written to
					// the console and are never forwarded.
					if (msg.Body == null)
						return;
					Console.WriteLine("m_xmppCon.OnMessage: From {0}, say '{1}'", msg.From.ToString(), msg.Body);
				});

			m_xmppCon.OnRosterStart += new ObjectHandler((object sender) =>
				{
				});
			m_xmppCon.OnRosterItem += new XmppClientConnection.RosterHandler((object sender, RosterItem item) =>
				{
				});
			m_xmppCon.OnRosterEnd += new ObjectHandler((object sender) =>
				{
				});
			m_xmppCon.OnClose += new ObjectHandler((object sender) =>
				{
				});
			m_xmppCon.OnSocketError += new ErrorHandler((object sender, Exception ex) =>
				{
				});

			m_xmppCon.OnPresence += new agsXMPP.protocol.client.PresenceHandler((object sender, agsXMPP.protocol.client.Presence pres) =>
				{
					Console.WriteLine("m_xmppCon.OnPresence: {0}@{1}  {2}", pres.From.User, pres.From.Server, pres.Type);

					// Pending messages are flushed on the first presence received after login,
					// before m_IsXMPPReady is set, so new messages keep queuing behind them rather
					// than overtaking them; the queue's lock keeps any from queuing after the flush.
					lock (m_quesNotSentMsg.SyncRoot)
					{
						// This runs for every presence stanza, including those from roster
						// contacts. After the first flush the queue is normally empty, so later
						// runs only set the flag again.
						while (m_quesNotSentMsg.Count != 0)
						{
							String sMsg = m_quesNotSentMsg.Dequeue() as String;
							m_xmppCon.Send(new agsXMPP.protocol.client.Message(m_jidTo, agsXMPP.protocol.client.MessageType.chat, sMsg));
							if (base.ConfigInfo.LogLevel >= vs.com.dalbero.gdsbg.easbu.dci.ped.DCILogLevelEnum.TRACE)
								System.Console.WriteLine("[DEQUEUE!] message is sent to XMPP service: message = {0}", sMsg);
						}

						m_IsXMPPReady = true;
					}
				});

			m_xmppCon.OnLogin += new ObjectHandler((object sender) =>
				{
					Console.WriteLine("m_xmppCon.OnLogin: IsAuthenticated = {0}", m_xmppCon.Authenticated);

					setPresence(ShowType.chat, "Online", PresenceType.available);
				});

			m_xmppCon.OnXmppConnectionStateChanged += new XmppConnectionStateHandler((object sender, XmppConnectionState state) =>
				{
					Console.WriteLine("m_xmppCon.OnXmppConnectionStateChanged: connection state = {0}", state);
					// On a drop, a watchdog fires after 500 ms and then every 5 s. It stops itself
					// once a session has started; otherwise it closes the connection and builds a
					// new one.
					if (state == XmppConnectionState.Disconnected)
					{
						// 防止准备前断开重连
						lock (this)
						{
							// Cleared on every drop so that sendXMPPMessage queues messages
							// during the reconnect instead of sending on the closed connection.
							m_IsXMPPReady = false;
							if (m_tmrReconnect == null)
							{
								m_tmrReconnect = new Timer(
								(state1) =>
								{
									// The check runs against m_xmppCon, which a previous tick may
									// have replaced with a newer connection.
									if (m_xmppCon.XmppConnectionState == XmppConnectionState.SessionStarted)
									{
										// 已连接，断开定时器
										m_tmrReconnect.Dispose();
										m_tmrReconnect = null;
									}
									else
									{
										m_xmppCon.Close();
										setupXMPPService();
									}

								}, null, 500, 5000);
							}
						}
					}
					else if (state == XmppConnectionState.Connecting)
					{
						// 防止断开重连失败
						lock (this)
						{
							// No timeout is started while the watchdog is running, so reconnect
							// attempts rely on the watchdog's 5 s period instead.
							if (m_tmrReconnect == null)
							{
								// One-shot 10 s timeout for a connect attempt: if no session has
								// started by then, the connection is closed, which raises
								// Disconnected and hands over to the reconnect watchdog above.
								m_tmrReconnect = new Timer(
								(state1) =>
								{
									m_tmrReconnect.Dispose();
									m_tmrReconnect = null;
									if (m_xmppCon.XmppConnectionState != XmppConnectionState.SessionStarted)
										m_xmppCon.Close();
								}, null, 10000, Timeout.Infinite);
							}

						}
					}
				});

			// Only the user part of the sender JID is used to log in. The server and port come
			// from the address setting.
			m_xmppCon.Open(m_jidFrom.User, m_sXMPPClientAccountFromPassword);
		}

		/// <summary>
		/// Looked up lazily from the Spring application context by the object name
		/// "RabbitMQ_ClientApp". The 'as' cast yields null if that object does not implement
		/// IRabbitMQClient.
		/// </summary>
		private IRabbitMQClient IRabbitMQClient
		{
			get
			{
				if (m_IRabbitMQClient == null)
				{
					IApplicationContext ctx = ContextRegistry.GetContext();
					m_IRabbitMQClient = ctx["RabbitMQ_ClientApp"] as IRabbitMQClient;
				}
				return m_IRabbitMQClient;
			}
		}

		#region IBasicConsumer Members

		// About RabbitMQ message consumer
		public event EventHandler<ConsumerEventArgs> ConsumerCancelled;

		public void HandleBasicCancel(string consumerTag)
		{
		}

		public void HandleBasicCancelOk(string consumerTag)
		{
		}

		public void HandleBasicConsumeOk(string consumerTag)
		{
		}

		public void HandleBasicDeliver(string consumerTag, ulong deliveryTag, bool redelivered, 
			string exchange, string routingKey, IBasicProperties properties, byte[] body)
		{
			// The body is decoded as UTF-16 (Encoding.Unicode), so producers must encode messages
			// the same way.
			String sMsgAsync = System.Text.Encoding.Unicode.GetString(body, 0, body.Length);
			try
			{
				sendXMPPMessage(m_jidTo, sMsgAsync);
			}
			catch (System.IO.IOException)
			{
				// the message is saved for later retransmission.
				m_quesNotSentMsg.Enqueue(sMsgAsync);
			}
		}

		public void HandleModelShutdown(object model, ShutdownEventArgs reason)
		{
		}

		/// <summary>
		/// Returns null: the RabbitMQ model (channel) is not exposed through this consumer.
		/// </summary>
		public IModel Model
		{
			get { return null; }
		}

		#endregion

		public override bool init()
		{
			base.init();

			// Base init runs first. This override always reports success.
			System.Console.Out.WriteLine("{0}: init() is called.", Assembly.GetExecutingAssembly().FullName);
			return true;
		}

		public override bool start()
		{
			base.start();

			// Blocks the calling thread, signalling a heartbeat to the process-life service every
			// 3 s until IsStopped becomes true. A failed heartbeat is logged and the loop keeps
			// going.
			System.Console.Out.WriteLine("{0}: start() is called.", MethodInfo.GetCurrentMethod().DeclaringType.Assembly.FullName);
			// heartbeat
			while (IsStopped == false)
			{
				try
				{
					DCIProcessLife.onHeartBeating();
				}
				catch (Exception ex)
				{
					log(DCILogLevelEnum.ERROR, "Intertimer_Tick(): DCIProcessLife.onHeartBeating(): is failed.\n" + ex);
				}
				System.Threading.Thread.Sleep(3000);
			}
			System.Console.Out.WriteLine("EntryPoint.Intertimer_Tick(): down.");
			return true;
		}

		/// <summary>
		/// The listener thread is aborted before the shared base stop runs.
		/// </summary>
		public override void stop()
		{
			// abort the RabbitMQ listening thread
			if (m_thdMQ != null)
			{
				m_thdMQ.Abort();
				m_thdMQ = null;
			}

			// service common stop
			base.stop();
		}

	}
}
