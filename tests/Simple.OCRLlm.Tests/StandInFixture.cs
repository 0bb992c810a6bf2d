/*
 * Starts an LlmStandIn on a free loopback port and exposes its Endpoint, and Dispose disposes it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using LlmServer;

namespace Simple.OCRLlm.Tests;

/// <summary>The LLM stand-in, started on a free loopback port.</summary>
public sealed class StandInFixture : IDisposable
{
    private readonly LlmStandIn _server;

    public StandInFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _server = new LlmStandIn(port);
        _server.Start();
    }

    public string Endpoint => _server.Endpoint;

    public void Dispose()
    {
        _server.Dispose();
    }
}
