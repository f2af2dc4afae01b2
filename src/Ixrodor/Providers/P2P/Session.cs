/*
 * Runs each peer link on two threads. The session's producer loop reads frames with
 * Protocol.ReadFrame and passes each one to PeerManager.Dispatch, with the first string as the
 * command. The nested Writer consumer writes queued frames and is the only part that closes the
 * client. BeginProcessing starts the writer before any frame is read. When the reading loop ends,
 * the session stops the writer, waits for it and then removes itself from the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Ixrodor.Providers.P2P
{
    // A link to one peer: its reading thread hands each frame to the manager, its writer sends the queued ones.
    sealed class Session : Producer<string[]>, ISession
    {
        readonly PeerManager manager;
        readonly TcpClient client;
        readonly Stream stream;
        readonly Writer writer;

        public readonly IPEndPoint Node;
        /// <summary>
        /// Established and Subscriptions are written on the reading thread and read by other
        /// threads such as Broadcast. Subscriptions is replaced as a whole set rather than changed
        /// in place.
        /// </summary>
        public volatile bool Established;
        public volatile HashSet<ArticleKey> Subscriptions = new HashSet<ArticleKey>();

        public Session(PeerManager manager, TcpClient client, IPEndPoint node)
        {
            this.manager = manager;
            this.client = client;
            this.stream = client.GetStream();
            this.writer = new Writer(client);
            // A write to a peer that stops reading fails after 10,000 ms, and the writer's
            // exception hook then ends the writer.
            client.SendTimeout = 10000;
            this.Node = node;
            this.RemoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
        }

        public IPEndPoint RemoteEndPoint { get; private set; }
        public Guid PeerId { get; set; }
        public Version ProgramVersion { get; set; }
        public int ProtocolVersion { get; set; }

        public void SendAsync(string command, params string[] args)
        {
            // The command goes first, so Dispatch finds it at packet[0].
            writer.ProcessAsync(new[] { command }.Concat(args).ToArray());
        }

        protected override bool BeginProcessing()
        {
            writer.Start();
            return (true);
        }

        protected override string[] RetrievePacket()
        {
            return (Protocol.ReadFrame(stream));
        }

        protected override void DispatchPacket(string[] packet)
        {
            manager.Dispatch(this, packet[0], packet.Skip(1).ToArray());
        }

        protected override bool ProcessProducerException(Exception ex)
        {
            // A read error ends the reading loop.
            return (false);
        }

        // the writer sends what is queued, then closes the link
        protected override void RequestShutdown()
        {
            writer.ShutdownAsync();
        }

        protected override void FinishProcessing()
        {
            // Also runs when the peer closed the link (ReadFrame returned null). Waiting for the
            // writer before Remove means the client is closed by the time the session leaves the
            // manager's list.
            writer.ShutdownAsync();
            writer.WaitForExit();
            manager.Remove(this);
        }

        sealed class Writer : Consumer<string[]>
        {
            readonly TcpClient client;

            public Writer(TcpClient client)
            {
                this.client = client;
            }

            protected override void ProcessTask(string[] task)
            {
                Protocol.WriteFrame(client.GetStream(), task);
            }

            protected override void FinishProcessing()
            {
                client.Close();
            }

            protected override bool ProcessConsumerException(string[] task, Exception ex)
            {
                return (false);
            }
        }
    }
}
