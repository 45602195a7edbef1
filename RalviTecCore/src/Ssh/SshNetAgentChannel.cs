using System.Collections;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Messages;
using Renci.SshNet.Messages.Connection;

namespace RalviTec.Core.Ssh;

/// <summary>
/// Forwards the authentication agent over ssh.NET. It requests agent forwarding on the
/// shell channel and serves the agent channels that the server opens.
/// </summary>
/// <remarks>
/// ssh.NET cannot accept a channel of a type it has not been taught. It cannot read that
/// channel's data, because its reader decodes only known channel messages. It also cannot
/// configure the shell channel it already opened. This class therefore reaches the
/// library's private members.
/// </remarks>
internal static class SshNetAgentChannel
{
    private const string ChannelType = "auth-agent@openssh.com";

    /// <summary>
    /// The ssh.NET members reflected on below.
    /// </summary>
    private sealed record Parts(
        PropertyInfo Session,
        MethodInfo Send,
        MethodInfo CreateChannel,
        MethodInfo Confirm,
        ConstructorInfo Shell,
        FieldInfo ShellChannel,
        Type Channel,
        MethodInfo Open,
        MethodInfo Terminal,
        MethodInfo Start,
        PropertyInfo Data,
        FieldInfo LoginResult);

    /// <summary>
    /// Resolved once. A library that lacks one of the members is therefore refused once
    /// rather than once per connection, and the message factory is changed only once.
    /// </summary>
    private static readonly Lazy<Parts?> Library = new(Prepare);

    /// <summary>
    /// Whether this ssh.NET can serve, open, and observe the agent channel. It depends
    /// on private members, so a version that no longer provides them reports false.
    /// </summary>
    public static bool IsSupported => Library.Value is not null;

    private static Parts? Prepare()
    {
        try
        {
            Type kind;
            object old;
            var library = typeof(SshClient).Assembly;
            Type Find(string name) => library.GetType($"Renci.SshNet.{name}", true)!;
            // Value reads the captured kind and old, which are assigned only further down. It must
            // not run before both are set.
            object Value(string name) => Required(Required(kind.BaseType!.GetProperty(name)).GetValue(old))!;

            var parts = new Parts(
                Required(typeof(BaseClient).GetProperty("Session", Any)),
                Required(Find("ISession").GetMethod("SendMessage", Any)),
                Required(Find("ISession").GetMethod("CreateChannelForwardedTcpip", Any)),
                Required(Find("Channels.ServerChannel").GetMethod("SendMessage", Any, [typeof(ChannelOpenConfirmationMessage)])),
                Required(typeof(ShellStream).GetConstructor(Any, [Find("ISession"), typeof(int), typeof(bool)])),
                Required(typeof(ShellStream).GetField("_channel", Any)),
                Find("Channels.Channel"),
                Required(Find("Channels.ChannelSession").GetMethod("Open", Any)),
                Required(Find("Channels.ChannelSession").GetMethod("SendPseudoTerminalRequest", Any)),
                Required(Find("Channels.ChannelSession").GetMethod("SendShellRequest", Any)),
                Required(Find("Common.ChannelDataEventArgs").GetProperty("Data", Any)),
                Required(typeof(PrivateKeyAuthenticationMethod).GetField("_authenticationResult", Any)));
            // Terminal is invoked with exactly six arguments and CreateChannel with three, so an
            // overload with another shape is refused here rather than failing on first use.
            if (parts.Terminal.GetParameters().Length != 6 ||
                parts.CreateChannel.GetParameters().Length != 3)
            {
                throw new MissingMemberException();
            }

            // Bail out on a version that no longer provides these parts, leaving the
            // library on its own messages rather than half-changed.
            foreach (var name in new[] { "DataReceived", "Closed", "EndOfData" })
            {
                Required(parts.Channel.GetEvent(name));
            }
            foreach (var name in new[] { "RemoteChannelNumber", "LocalChannelNumber", "LocalWindowSize", "LocalPacketSize" })
            {
                Required(parts.Channel.GetProperty(name));
            }
            Required(parts.Channel.GetMethod("SendData", [typeof(byte[])]));

            // Replace the factory's channel-open entry with one that builds
            // AnyChannelOpenMessage. The replacement keeps the entry's id, name and number.
            var factory = Find("SshMessageFactory");
            // Replace the entry in both the array and the by-name map, so a lookup by either path
            // builds the replacement.
            var messages = (Array)Required(Required(factory.GetField("AllMessages", Any)).GetValue(null))!;
            var map = (IDictionary)Required(Required(factory.GetField("MessagesByName", Any)).GetValue(null))!;
            // A missing key reads as null and is refused through Required.
            old = Required(map[OpenMessage])!;
            // If the entry is not in the array, the position is -1 and SetValue throws before the
            // map is touched, so nothing is left half-changed.
            var position = Array.IndexOf(messages, old);
            kind = old.GetType();
            var replacement = Activator.CreateInstance(
                kind.GetGenericTypeDefinition().MakeGenericType(typeof(AnyChannelOpenMessage)),
                Value("Id"), Value("Name"), Value("Number"))!;
            // The array is changed before the map. A failure here therefore leaves the map on the
            // library's own message.
            messages.SetValue(replacement, position);
            map[OpenMessage] = replacement;
            return parts;
        }
        catch (Exception)
        {
            // Any failure leaves the library unchanged and reports unsupported. CreateShell then
            // throws NotSupportedException and WasAccepted returns false.
            return null;
        }
    }

    /// <summary>
    /// Resolves the reflected members ahead of the first connection.
    /// </summary>
    public static void Initialize()
    {
        _ = Library.Value;
    }

    private static T Required<T>(T? member) where T : class => member ?? throw new MissingMemberException();

    /// <summary>
    /// A channel open that tolerates an unknown channel type. ssh.NET's own message throws
    /// while it loads the type-specific data. Here that data is left unread, so Info
    /// stays null.
    /// </summary>
    internal sealed class AnyChannelOpenMessage : ChannelOpenMessage
    {
        protected override void LoadData()
        {
            try
            {
                // Only the type-specific part fails for an unknown type. The common fields are
                // already read, so the handler can still answer the channel.
                base.LoadData();
            }
            catch (NotSupportedException)
            {
            }
        }
    }

    /// <summary>
    /// The request that asks the server to forward the authentication agent.
    /// </summary>
    private sealed class AgentRequest : RequestInfo
    {
        public override string RequestName => "auth-agent-req@openssh.com";
    }

    private const string OpenMessage = "SSH_MSG_CHANNEL_OPEN";
    private const uint Prohibited = 1;

    private const BindingFlags Any = BindingFlags.DeclaredOnly | BindingFlags.Instance |
                                     BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Opens a shell on ssh.NET's own channel with agent forwarding requested. Agent
    /// channels that the server opens are answered through <paramref name="accept"/>.
    /// Other channel opens of unknown type are refused.
    /// </summary>
    public static ShellStream CreateShell(SshClient client, string terminal, int columns, int rows, int bufferSize,
        Func<AgentStream?> accept)
    {
        var library = Library.Value ?? throw new NotSupportedException();
        var session = (Session)library.Session.GetValue(client)!;
        // Subscribed before the message is registered, so no channel open can arrive without an
        // answer.
        session.ChannelOpenReceived += (_, e) =>
        {
            // A channel type that ssh.NET knows is its own to answer.
            if (e.Message.Info is not null)
            {
                return;
            }

            // accept is consulted only for the agent type. Any other unknown type is refused
            // without it.
            var stream = Encoding.ASCII.GetString(e.Message.ChannelType) == ChannelType ? accept() : null;
            if (stream is not null && !stream.IsRefused)
            {
                Serve(library, session, e.Message, stream);
                return;
            }

            // Neither an accepted agent channel nor one ssh.NET understands.
            Invoke(library.Send, session,
                new ChannelOpenFailureMessage(e.Message.LocalChannelNumber, "", Prohibited));
        };
        session.RegisterMessage(OpenMessage);
        // A constructor invoked through reflection wraps its exception, so this overload unwraps
        // it.
        var shell = (ShellStream)Invoke(() => library.Shell.Invoke([session, bufferSize, false]))!;
        try
        {
            var channel = library.ShellChannel.GetValue(shell)!;
            Invoke(library.Open, channel);
            // Agent forwarding is requested before the terminal and shell requests, so it is in
            // place once the shell starts.
            Invoke(library.Send, session, new ChannelRequestMessage(
                (uint)library.Channel.GetProperty("RemoteChannelNumber")!.GetValue(channel)!,
                new AgentRequest()));
            // Pixel width and height are zero and no terminal modes are sent. A negative column or
            // row count would wrap when cast to uint.
            if (!(bool)Invoke(library.Terminal, channel, terminal, (uint)columns, (uint)rows, 0u, 0u, null)!)
            {
                throw new SshException("The server refused the terminal.");
            }

            if (!(bool)Invoke(library.Start, channel)!)
            {
                throw new SshException("The server refused to start a shell.");
            }

            return shell;
        }
        catch
        {
            // Any failure, including a refused terminal or shell, disposes the half-opened shell
            // before rethrowing.
            shell.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Confirms the incoming agent channel and relays the agent's answers on it until
    /// the stream ends. The channel is then closed.
    /// </summary>
    private static void Serve(Parts library, Session session, ChannelOpenMessage message, AgentStream stream)
    {
        // The forwarded-TCP/IP server channel is reused as the carrier for the agent channel. It
        // takes the sender's channel number, window size and packet size.
        var channel = (IDisposable)Invoke(library.CreateChannel, session,
            message.LocalChannelNumber, message.InitialWindowSize, message.MaximumPacketSize)!;
        var send = library.Channel.GetMethod("SendData", [typeof(byte[])])!;

        uint Number(string name) => (uint)library.Channel.GetProperty(name)!.GetValue(channel)!;
        void Subscribe(string name, Action<object?, EventArgs> action)
        {
            var evt = library.Channel.GetEvent(name)!;
            // The event's handler type is not known at compile time, so the lambda is rebound to
            // it by its target and method.
            evt.AddEventHandler(channel, Delegate.CreateDelegate(evt.EventHandlerType!, action.Target!, action.Method));
        }

        // Handlers are attached before the channel is confirmed, so data sent right after
        // confirmation reaches the stream.
        Subscribe("DataReceived", (_, e) => stream.Receive((ArraySegment<byte>)library.Data.GetValue(e)!));
        Subscribe("EndOfData", (_, _) => stream.End());
        // Both end of data and close end the stream, so End can be called twice.
        Subscribe("Closed", (_, _) => stream.End());

        // The library's own channel arguments rather than this process's choices.
        Invoke(library.Confirm, channel, new ChannelOpenConfirmationMessage(
            message.LocalChannelNumber, Number("LocalWindowSize"), Number("LocalPacketSize"), Number("LocalChannelNumber")));

        // Off the reader thread, so serving does not stall the connection.
        _ = Task.Run(async () =>
        {
            try
            {
                // Errors from a connection that closes mid-answer end the relay quietly. Closing
                // still follows.
                await stream.RunAsync(answer => Invoke(send, channel, answer)).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is SshException or ObjectDisposedException or
                                                        InvalidOperationException or IOException or
                                                        System.Net.Sockets.SocketException)
            {
            }

            try
            {
                // The channel is closed even when relaying failed, and the stream is released even
                // when closing fails.
                await Blocking.Run(channel.Dispose).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is SshException or ObjectDisposedException or
                                                        InvalidOperationException or IOException or
                                                        System.Net.Sockets.SocketException)
            {
            }
            finally
            {
                stream.Release();
            }
        });
    }

    /// <summary>
    /// A reflected call whose target's exception is rethrown as itself rather than
    /// wrapped. A failure from a reflected request is therefore recognised exactly as
    /// the same failure would be if the call were made directly.
    /// </summary>
    private static object? Invoke(MethodInfo method, object? target, params object?[]? arguments)
    {
        // Without DoNotWrapExceptions the caller would see TargetInvocationException instead of
        // the SshException the request threw.
        return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
    }

    /// <summary>
    /// <see cref="Invoke(MethodInfo,object?,object?[]?)"/> for a call whose exception
    /// arrives wrapped. The inner exception is rethrown as itself.
    /// </summary>
    private static object? Invoke(Func<object?> create)
    {
        try
        {
            return create();
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            ExceptionDispatchInfo.Throw(exception.InnerException);
            // Never reached, because ExceptionDispatchInfo.Throw always throws. The rethrow only
            // satisfies the compiler.
            throw;
        }
    }

    /// <summary>
    /// Whether the server accepted the key. The answer is read from the result that
    /// ssh.NET keeps but does not expose.
    /// </summary>
    public static bool WasAccepted(PrivateKeyAuthenticationMethod method)
    {
        var result = Library.Value?.LoginResult.GetValue(method);
        // Partial success still means the key itself was accepted, with further methods required.
        return result is AuthenticationResult.Success or AuthenticationResult.PartialSuccess;
    }
}
