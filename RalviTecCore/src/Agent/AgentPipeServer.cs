using System.IO.Pipes;

namespace RalviTec.Core.Agent;

/// <summary>
/// Named-pipe front end: reads whole requests off the wire, hands them to
/// <see cref="KeyAgent"/> and writes the answers back.
/// </summary>
public sealed class AgentPipeServer : IDisposable
{
	/// <summary>OpenSSH for Windows looks for the agent under this name.</summary>
	public const string OpenSshName = "openssh-ssh-agent";

	/// <summary>This app's own pipe name for the current user.</summary>
	public static string DefaultName { get; } =
		@"RalviTecAgent." + Environment.UserName;

	private readonly KeyAgent _agent;
	private readonly string _name;
	private readonly CancellationTokenSource _cts = new();

	public AgentPipeServer(KeyAgent agent, string name)
	{
		_agent = agent;
		_name = name;
		// Create runs in the constructor. If another process already owns this name,
		// FirstPipeInstance makes construction throw instead of sharing the name.
		_ = AcceptLoop(Create(PipeOptions.FirstPipeInstance)); // first instance owns the name
	}

	private NamedPipeServerStream Create(PipeOptions extra)
		=> new(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
			   PipeTransmissionMode.Byte,
			   PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | extra);

	/// <summary>
	/// One connection per client; the next listener is created before any handling
	/// starts, so two clients that connect together never meet an empty name.
	/// </summary>
	private async Task AcceptLoop(NamedPipeServerStream pipe)
	{
		try
		{
			while (true)
			{
				var ok = true;
				try { await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false); }
				catch (IOException) { ok = false; } // a connection can vanish before it's picked up

				var connected = pipe;
				// A connection that failed is still replaced, so the loop always has a listener.
				pipe = Create(PipeOptions.None);
				if (ok) _ = Task.Run(() => Serve(connected));
				else await connected.DisposeAsync().ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) { }
		finally { await pipe.DisposeAsync().ConfigureAwait(false); }
	}

	private async Task Serve(NamedPipeServerStream pipe)
	{
		await using (pipe)
		{
			try
			{
				// A null request means the client closed its end, which ends this connection
				// normally.
				while (await AgentMessage.ReadAsync(pipe, _cts.Token).ConfigureAwait(false) is { } request)
					await AgentMessage.WriteAsync(pipe, _agent.Handle(request), _cts.Token).ConfigureAwait(false);
			}
			catch (Exception e) when (e is IOException or FormatException or OperationCanceledException)
			{ } // the client left, or spoke nonsense
		}
	}

	/// <summary>
	/// Cancelling stops the accept loop and ends each open connection at its next read or write.
	/// </summary>
	public void Dispose() => _cts.Cancel();
}
