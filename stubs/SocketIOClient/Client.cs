// Stand-in for SocketIO4Net (SocketIOClient.Client), which NuGet does not serve.
// It hands each call on to the served SocketIOClient package, which also holds SocketIOClient.Messages.IMessage.
using System;
using SocketIOClient.Messages;

namespace SocketIOClient
{
    public class Client
    {
        private SocketIO socket;

        public Client(string url)
        {
            socket = new SocketIO(url);
        }

        public void On(string eventName, Action<IMessage> action)
        {
            if (eventName == "connect")
                socket.OnConnected += (sender, e) => action(null);
            else
                socket.On(eventName, response => action(null));
        }

        public void Connect()
        {
            socket.ConnectAsync();
        }

        public void Emit(string eventName, object payload)
        {
            socket.EmitAsync(eventName, payload);
        }
    }
}
