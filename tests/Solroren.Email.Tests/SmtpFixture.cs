/*
 * Runs an in-process SMTP server that the tests send real mail to. The Store and Logins property
 * initializers run before the constructor body, so both objects exist when they are added to the
 * server's service provider. The server then calls ReceivedStore to save each message and
 * LoginRecorder for each AUTH. Tests read both collections afterwards, and Dispose cancels the
 * token that StartAsync was given.
 */
namespace Solroren.Email.Tests
{
    using System;
    using System.Buffers;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using MimeKit;
    using SmtpServer;
    using SmtpServer.Authentication;
    using SmtpServer.Protocol;
    using SmtpServer.Storage;

    /// <summary>
    /// A real SMTP server (NuGet SmtpServer) in the test process, on 127.0.0.1 at a free port,
    /// offering AUTH without TLS. It keeps every message and every login it sees.
    /// </summary>
    public sealed class SmtpFixture : IDisposable
    {
        /// <summary>
        /// Cancelled in Dispose to end the server started in the constructor.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public SmtpFixture()
        {
            Port = FreePort();
            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AllowUnsecureAuthentication())
                .Build();
            var services = new global::SmtpServer.ComponentModel.ServiceProvider();
            services.Add(Store);
            services.Add(Logins);
            // The start task is discarded, so the constructor returns without waiting on it; the
            // server keeps running until _stop is cancelled.
            _ = new global::SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
        }

        public int Port { get; }

        public ReceivedStore Store { get; } = new ReceivedStore();

        public LoginRecorder Logins { get; } = new LoginRecorder();

        /// <summary>
        /// A loopback port that nothing listens on at the moment of the call.
        /// </summary>
        public static int FreePort()
        {
            // Binding to port 0 lets the operating system choose an unused port, which is read
            // back and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _stop.Cancel();

        /// <summary>
        /// One message as it arrived: the envelope's recipients and the parsed message.
        /// </summary>
        public class Received
        {
            public string[] EnvelopeTo { get; set; }
            public MimeMessage Message { get; set; }
        }

        public class ReceivedStore : MessageStore
        {
            public ConcurrentBag<Received> Messages { get; } = new ConcurrentBag<Received>();

            /// <summary>
            /// Single throws on zero or several matches, and the store is shared by all tests in a
            /// class, so each test needs a distinct subject.
            /// </summary>
            public Received Single(string subject) => Messages.Single(m => m.Message.Subject == subject);

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // The envelope comes from the RCPT TO commands, so it includes Bcc recipients that
                // no header shows.
                Messages.Add(new Received
                {
                    EnvelopeTo = transaction.To.Select(m => m.User + "@" + m.Host).ToArray(),
                    Message = MimeMessage.Load(new MemoryStream(buffer.ToArray())),
                });
                // Every message is accepted.
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        public class LoginRecorder : UserAuthenticator
        {
            public ConcurrentBag<string> Credentials { get; } = new ConcurrentBag<string>();

            public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
            {
                // Stored as "user:password"; returning true accepts any login.
                Credentials.Add(user + ":" + password);
                return Task.FromResult(true);
            }
        }
    }
}
