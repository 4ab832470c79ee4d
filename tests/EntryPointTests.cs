/*
 * Integration tests that drive EntryPoint against live RabbitMQ and XMPP servers on localhost. The
 * static constructor sends console output to a synchronized string buffer and logs in a second
 * XMPP account, bob, collecting the body of each message he receives. Each test declares its own
 * queue on one shared channel and builds an EntryPoint that reads it. It then publishes UTF-16
 * text and polls for up to 30 s, both for the bodies at bob and for EntryPoint's log lines in the
 * captured output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using agsXMPP;
using agsXMPP.net;
using agsXMPP.protocol.client;
using RabbitMQ.Client;
using vs.com.dalbero.easbg.easbu.dci.ped.host;
using vs.com.galretro.dds.agsxmpp.client;
using Xunit;

// Against the servers of servers/start; bob receives through the agsXMPP stand-in.
public class EntryPointTests
{
	private static readonly StringWriter m_swConsole = new StringWriter();
	private static readonly TextWriter m_twConsole = TextWriter.Synchronized(m_swConsole);
	private static readonly List<String> m_lsBob = new List<String>();   // bodies that reached bob
	private static readonly XmppClientConnection m_xmppBob = new XmppClientConnection(SocketConnectionType.Direct) { Server = "localhost" };
	private static readonly IModel m_model = new ConnectionFactory { HostName = "localhost" }.CreateConnection().CreateModel();

	static EntryPointTests()
	{
		// the handlers touch no static field while this constructor runs
		Console.SetOut(m_twConsole);
		Boolean IsBobReady = false;
		List<String> lsBob = m_lsBob;
		m_xmppBob.OnLogin += (sender) => ((XmppClientConnection)sender).Send(new Presence(ShowType.chat, "tests") { Type = PresenceType.available });
		m_xmppBob.OnPresence += (sender, pres) => IsBobReady = true;
		m_xmppBob.OnMessage += (sender, msg) => { lock (lsBob) lsBob.Add(msg.Body); };
		m_xmppBob.Open("bob", "bob");
		// Bob counts as ready at the first presence of any kind he receives; if this assert fails,
		// the type initializer throws and every test in the class fails with it.
		Assert.True(SpinWait.SpinUntil(() => IsBobReady, 30000));
	}

	private static String Output()
	{
		// Locking the synchronized wrapper takes the lock its writes hold, so ToString never runs
		// in the middle of a write.
		lock (m_twConsole)
			return m_swConsole.ToString();
	}

	private static void WaitOutput(String sText)
	{
		Assert.True(SpinWait.SpinUntil(() => Output().Contains(sText), 30000));
	}

	// unique texts, since prosody keeps what bob missed
	private static String[] Texts(int iCount)
	{
		return Enumerable.Range(0, iCount).Select(i => Guid.NewGuid().ToString()).ToArray();
	}

	// waits until bob has all the texts, then checks their order
	private static void WaitBob(params String[] asText)
	{
		// Only this call's texts are kept, so bodies from other tests are ignored; with asText
		// {a,b} and m_lsBob [x,a,y,b], received gives [a,b]. A body delivered twice raises the
		// count past asText.Length and then fails the Equal.
		Func<List<String>> received = () => { lock (m_lsBob) return m_lsBob.Where(asText.Contains).ToList(); };
		Assert.True(SpinWait.SpinUntil(() => received().Count >= asText.Length, 30000));
		Assert.Equal(asText, received());
	}

	private static String NewQueue()
	{
		// The one channel is shared by all tests, and RabbitMQ channels are not meant for
		// concurrent use. Each queue has a fresh GUID name and is durable, not exclusive and not
		// auto-deleted.
		lock (m_model)
			return m_model.QueueDeclare(Guid.NewGuid().ToString(), true, false, false, null).QueueName;
	}

	private static void Publish(String sQueue, String sText)
	{
		// The default exchange "" routes by queue name, so the text goes straight to sQueue;
		// Encoding.Unicode matches the decoding in the RabbitMQ client.
		lock (m_model)
			m_model.BasicPublish("", sQueue, null, Encoding.Unicode.GetBytes(sText));
	}

	// as the DCI host makes it, with its own input queue
	private static EntryPoint NewEntryPoint(String sQueue, String sTo = "bob")
	{
		DCIHost host = new DCIHost();
		// The overrides must be in the map before the constructor runs; the tests expect
		// forwarding to begin without init() or start().
		host.GlobalParamMap["rabbitmq.client.input"] = sQueue;
		host.GlobalParamMap["xmpp.client.account.to"] = sTo;
		return new EntryPoint(host, host);
	}

	[Fact]
	public void Forwarding_QueuedBeforeAndAfterStart_ReachesBobInOrder()
	{
		String sQueue = NewQueue();
		String[] asText = Texts(3);
		// The first text waits in the queue before any EntryPoint exists, yet all three must reach
		// bob in publish order.
		Publish(sQueue, asText[0]);
		NewEntryPoint(sQueue);
		Publish(sQueue, asText[1]);
		Publish(sQueue, asText[2]);
		WaitBob(asText);
		foreach (String sText in asText)
			WaitOutput("message is sent to XMPP service: message = " + sText);
	}

	[Fact]
	public void IncomingChat_PrintedWithSenderUnlessBodyless()
	{
		String sQueue = NewQueue();
		String[] asText = Texts(2);
		NewEntryPoint(sQueue);
		Publish(sQueue, asText[0]);
		// A forwarded text reaching bob shows EntryPoint's XMPP session is up before bob sends to
		// it.
		WaitBob(asText[0]);
		int iStart = Output().Length;
		Jid jidAlice = new Jid("alice", "localhost", null);
		m_xmppBob.Send(new Message(jidAlice, MessageType.chat, null));
		m_xmppBob.Send(new Message(jidAlice, MessageType.chat, asText[1]));
		WaitOutput("say '" + asText[1] + "'");
		String[] asPrinted = Output().Substring(iStart).Split('\n').Where(s => s.StartsWith("m_xmppCon.OnMessage")).ToArray();
		// Every OnMessage line printed since iStart must carry the second text, so the bodyless
		// message may print none.
		Assert.All(asPrinted, s => Assert.Matches("^m_xmppCon.OnMessage: From bob@localhost/.+, say '" + asText[1] + "'", s));
	}

	[Fact]
	public void BasicConsumer_ForwardsDeliveryToFullJid()
	{
		String sQueue = NewQueue();
		String[] asText = Texts(1);
		// EntryPoint serves here as a plain RabbitMQ consumer of a queue other than its own input.
		EntryPoint ep = NewEntryPoint(NewQueue(), "bob@localhost,tests");
		lock (m_model)
			m_model.BasicConsume(sQueue, true, ep);
		Publish(sQueue, asText[0]);
		WaitBob(asText);
	}

	[Fact]
	public void Reconnect_SessionOutlivesConnectTimeout_DropKeepsForwardingInOrder()
	{
		String sQueue = NewQueue();
		String[] asText = Texts(3);
		EntryPoint ep = NewEntryPoint(sQueue);
		XmppClientConnection xmppFirst = (XmppClientConnection)typeof(EntryPoint).GetField("m_xmppCon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ep);
		Publish(sQueue, asText[0]);
		WaitBob(asText[0]);
		// the 10 s connect timer leaves the started session open; then the session drops
		Thread.Sleep(11000);
		Assert.Equal(XmppConnectionState.SessionStarted, xmppFirst.XmppConnectionState);
		xmppFirst.Close();
		Publish(sQueue, asText[1]);
		// asText[0] was already received, so a repeat of it after the reconnect breaks the
		// expected order.
		WaitBob(asText[0], asText[1]);
		Publish(sQueue, asText[2]);
		WaitBob(asText);
	}

	[Fact]
	public async Task Lifecycle_StartRunsUntilStop()
	{
		EntryPoint ep = NewEntryPoint(NewQueue());
		Assert.True(ep.init());
		Task<bool> task = Task.Run(() => ep.start());
		// WhenAny returning the delay shows start() is still blocking after 1 s.
		Assert.NotSame(task, await Task.WhenAny(task, Task.Delay(1000)));
		ep.stop();
		Assert.True(await task.WaitAsync(TimeSpan.FromSeconds(10)));
		WaitOutput("EntryPoint.Intertimer_Tick(): down.");
	}
}
