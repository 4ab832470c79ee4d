// Stand-in for the company's RabbitMQ client component, on RabbitMQ.Client 5.1.2.
using System;
using System.Collections.Generic;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using vs.com.galretro.dds.rabbitmq.client.itf;

namespace vs.com.galretro.dds.rabbitmq.client.itf
{
	public interface IRabbitMQClient
	{
		void BasicGetStringAsync(String sQueue, IDictionary<String, Object> arguments, Action<String> callback);
	}
}

namespace vs.com.galretro.dds.rabbitmq.client.impl
{
	public class RabbitMQClient : IRabbitMQClient
	{
		private IConnection m_Connection;

		public String HostName { get; set; }

		// Declares the queue (durable, with the arguments) and hands each body to the callback as UTF-16 text.
		public void BasicGetStringAsync(String sQueue, IDictionary<String, Object> arguments, Action<String> callback)
		{
			lock (this)
			{
				if (m_Connection == null)
					m_Connection = new ConnectionFactory { HostName = HostName, UseBackgroundThreadsForIO = true }.CreateConnection();
			}
			IModel model = m_Connection.CreateModel();
			model.QueueDeclare(sQueue, true, false, false, arguments);
			EventingBasicConsumer consumer = new EventingBasicConsumer(model);
			consumer.Received += (sender, e) => callback(Encoding.Unicode.GetString(e.Body));
			model.BasicConsume(sQueue, true, consumer);
		}
	}
}
