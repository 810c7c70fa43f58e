// Stand-in for the game's routed RPC (ZRoutedRpc): handlers in this process, a plain outbox for other peers.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    public readonly List<(long Target, string Method, object[] Parameters)> Outbox = new();
    private readonly Dictionary<string, Action<long, object[]>> handlers = new();
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = (sender, parameters) => f(sender, (T)parameters[0]);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Other peers' messages only land in Outbox here; the game's ZRoutedRpc sends them across
        // the network.
        if (targetPeerID != ZNet.GetUID()) Outbox.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) Deliver(ZNet.GetUID(), methodName, parameters);
    }
    public void Deliver(long senderPeer, string methodName, params object[] parameters) { if (handlers.TryGetValue(methodName, out var handler)) handler(senderPeer, parameters); }
}
