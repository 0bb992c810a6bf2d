// A plain stand-in for an LLM service: a model can't be had or rebuilt here. Starts LlmStandIn on
// loopback, port 11434 unless the first argument names another, until the process is stopped.
using System;
using System.Threading;

namespace LlmServer;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 11434;

        using (var server = new LlmStandIn(port))
        {
            server.Start();
            Console.WriteLine("LLM stand-in answering POST " + server.Endpoint + " (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
