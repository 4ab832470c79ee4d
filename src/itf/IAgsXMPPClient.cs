namespace vs.com.galretro.dds.agsxmpp.client.itf
{
	// The service's own interface; nothing of it is called.
	public interface IAgsXMPPClient
	{
	}
}
