/*
 * Checks that Utils.RequestServerTime fills Utils.serverTime on the server and on a client linked
 * to it by an RPC pair, and that each frame advances it.
 */
using System;
using CreatureLevelControl;
using UnityEngine;
using Xunit;

namespace Tests;

public class ServerTimeTests
{
	public ServerTimeTests() => TestGame.Start();

	[Fact]
	public void TheServerAnswersItselfAClientAsksItsServerAndFramesAdvanceTheTime()
	{
		// Set to MinValue so the one-minute check proves a fresh answer arrived.
		Utils.serverTime = DateTime.MinValue;
		Utils.RequestServerTime();
		Assert.True(DateTime.Now - Utils.serverTime < TimeSpan.FromMinutes(1));

		ZNet server = ZNet.instance;
		GameObject clientObject = new("client");
		try
		{
			ZNet client = clientObject.AddComponent<ZNet>();
			client.m_isServer = false;
			(ZRpc serverEnd, ZRpc clientEnd) = ZRpc.CreatePair();
			server.OnNewConnection(new ZNetPeer(serverEnd));
			client.OnNewConnection(new ZNetPeer(clientEnd));
			Utils.serverTime = DateTime.MinValue;
			Utils.RequestServerTime();
			Assert.True(DateTime.Now - Utils.serverTime < TimeSpan.FromMinutes(1));

			DateTime before = Utils.serverTime;
			Engine.Tick();
			// One tick moves the stored time on by exactly 0.02 seconds.
			Assert.Equal(TimeSpan.FromSeconds(0.02), Utils.serverTime - before);
		}
		finally
		{
			ZNet.instance = server;
			server.m_peers.Clear();
			UnityEngine.Object.Destroy(clientObject);
		}
	}
}
