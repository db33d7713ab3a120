/*
 * Sends mail through the library against the shared SmtpFixture server and checks what arrives
 * there. Each test builds a fresh provider from in-memory settings. Umbraco's builder is limited
 * to the library's assembly, so the service comes from that assembly's composer. Because the
 * server and its store are shared across the class, each test uses its own subject and looks its
 * message up by that subject. ErrorLog is wired into the provider's logging so that failures can
 * be counted.
 */
namespace Solroren.Email.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Configuration;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;
    using MimeKit;
    using Models;
    using Services;
    using Umbraco.Cms.Core.Composing;
    using Umbraco.Cms.Core.DependencyInjection;
    using Xunit;

    /// <summary>
    /// Every test takes the service as a site does: Umbraco's own builder finds the composer in
    /// the library's assembly and the service comes from the built provider.
    /// </summary>
    public class SolrorenEmailServiceTests : IClassFixture<SmtpFixture>
    {
        private readonly SmtpFixture _smtp;
        /// <summary>
        /// xUnit creates a new class instance per test, so the error count starts at zero in each
        /// test.
        /// </summary>
        private readonly ErrorLog _log = new ErrorLog();

        public SolrorenEmailServiceTests(SmtpFixture smtp)
        {
            _smtp = smtp;
        }

        /// <summary>
        /// Points the service at the fixture's loopback port; a null user or password stays unset
        /// in the configuration.
        /// </summary>
        private ISolrorenEmailService Service(int port, string user = null, string password = null) =>
            Provider(new Dictionary<string, string>
            {
                ["SolrorenMailSettings:SmtpServer"] = "127.0.0.1",
                ["SolrorenMailSettings:SmtpPort"] = port.ToString(),
                ["SolrorenMailSettings:SmtpUsername"] = user,
                ["SolrorenMailSettings:SmtpPassword"] = password,
            }).GetRequiredService<ISolrorenEmailService>();

        private IServiceProvider Provider(Dictionary<string, string> settings)
        {
            var config = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            var services = new ServiceCollection();
            services.AddLogging(logging => logging.AddProvider(_log));
            var assembly = typeof(ISolrorenEmailService).Assembly;
            var typeFinder = new TypeFinder(NullLogger<TypeFinder>.Instance, new DefaultUmbracoAssemblyProvider(assembly, NullLoggerFactory.Instance, null), null);
            // Passing the assembly list restricts composer discovery to the library instead of
            // every loaded assembly.
            var builder = new UmbracoBuilder(services, config, new TypeLoader(typeFinder, NullLogger<TypeLoader>.Instance, new[] { assembly }));
            builder.AddComposers();
            builder.Build();
            return services.BuildServiceProvider();
        }

        private static EmailMessage Message(string subject, string content, params EmailToken[] tokens)
        {
            // Sender and one recipient are added below; callers add or remove more.
            var message = new EmailMessage { Subject = subject, Content = content, Tokens = tokens.ToList() };
            message.FromAddresses.Add(new EmailAddress { Name = "Site", Address = "site@example.org" });
            message.ToAddresses.Add(new EmailAddress { Name = "Ann", Address = "ann@example.org" });
            return message;
        }

        [Fact]
        public void ComposerRegisteredServiceSendsPlainTextWithTokensReplaced()
        {
            // The placeholder ${name} is replaced by the token value, so the body arrives as
            // "Hello Ann".
            Assert.True(Service(_smtp.Port).SendPlainText(Message("plain", "Hello ${name}", new EmailToken("name", "Ann"))));

            var received = _smtp.Store.Single("plain").Message;
            Assert.Equal("text/plain", received.Body.ContentType.MimeType);
            Assert.Equal("Hello Ann", received.TextBody.TrimEnd());

            // An empty configuration is expected to fall back to server localhost and port 25.
            var defaults = Provider(new Dictionary<string, string>()).GetRequiredService<IMailOptions>();
            Assert.Equal("localhost:25", defaults.SmtpServer + ":" + defaults.SmtpPort);
        }

        [Fact]
        public void SendHtmlTextReachesEveryRecipientWithAttachmentAndTokens()
        {
            // This expects "<p>${name}|${missing}|${dup}</p>" to become "<p>Ann||first</p>": an
            // unknown token leaves an empty string and the first of two duplicate tokens wins.
            var message = Message("html", "<p>${name}|${missing}|${dup}</p>",
                new EmailToken("name", "Ann"), new EmailToken("dup", "first"), new EmailToken("dup", "second"));
            message.ToAddresses.Add(new EmailAddress { Name = "Bob", Address = "bob@example.org" });
            message.BccAddresses.Add(new EmailAddress { Name = "Hidden", Address = "hidden@example.org" });
            var bytes = new byte[] { 1, 2, 3, 250 };
            message.Attachments.Add(new EmailAttachment(new MemoryStream(bytes), "data.bin"));

            Assert.True(Service(_smtp.Port).SendHtmlText(message));

            var received = _smtp.Store.Single("html");
            // Sorted so the check does not depend on recipient order; the Bcc address must be in
            // the envelope.
            Assert.Equal(new[] { "ann@example.org", "bob@example.org", "hidden@example.org" }, received.EnvelopeTo.OrderBy(a => a));
            Assert.Equal(new[] { "Ann <ann@example.org>", "Bob <bob@example.org>" }, received.Message.To.Mailboxes.Select(m => m.Name + " <" + m.Address + ">"));
            // The Bcc address must not appear in any header.
            Assert.DoesNotContain(received.Message.Headers, h => h.Value.Contains("hidden@example.org"));
            Assert.Equal("<p>Ann||first</p>", received.Message.HtmlBody);
            // An HTML send carries no plain-text alternative.
            Assert.Null(received.Message.TextBody);
            var attachment = (MimePart)received.Message.Attachments.Single();
            Assert.Equal("data.bin", attachment.FileName);
            var content = new MemoryStream();
            // DecodeTo reverses the transfer encoding so that the raw bytes, including the
            // non-ASCII 250, can be compared.
            attachment.Content.DecodeTo(content);
            Assert.Equal(bytes, content.ToArray());
        }

        [Fact]
        public void LogsInWhenUserNameAndPasswordAreBothSet()
        {
            Assert.True(Service(_smtp.Port, "both-user", "both-secret").SendPlainText(Message("login", "x")));

            Assert.Contains("both-user:both-secret", _smtp.Logins.Credentials);
        }

        [Theory]
        [InlineData("only-user", null)]
        [InlineData(null, "only-secret")]
        public void SendsWithoutLoginWhenOnlyOneCredentialIsSet(string user, string password)
        {
            // The subject differs per case because Store.Single requires exactly one match.
            var subject = "no login " + (user ?? password);

            Assert.True(Service(_smtp.Port, user, password).SendPlainText(Message(subject, "x")));

            Assert.NotNull(_smtp.Store.Single(subject));
            // Whichever credential was supplied must not reach the server, showing that no AUTH
            // took place.
            Assert.DoesNotContain(_smtp.Logins.Credentials, c => c.Contains(user ?? password));
        }

        [Fact]
        public void FailuresReturnFalseAndLogAnError()
        {
            // The fresh port has no listener, so the connection fails, the call returns false and
            // one error is logged.
            Assert.False(Service(SmtpFixture.FreePort()).SendPlainText(Message("no server", "x")));
            Assert.Single(_log.Errors);

            var noRecipient = Message("no recipient", "x");
            // With no recipient the send must fail without the message reaching the server,
            // logging the second error.
            noRecipient.ToAddresses.Clear();
            Assert.False(Service(_smtp.Port).SendPlainText(noRecipient));
            Assert.Equal(2, _log.Errors.Count);
            Assert.DoesNotContain(_smtp.Store.Messages, m => m.Message.Subject == "no recipient");
        }

        /// <summary>
        /// Keeps the errors logged through the service provider.
        /// </summary>
        private sealed class ErrorLog : ILoggerProvider, ILogger
        {
            public ConcurrentBag<string> Errors { get; } = new ConcurrentBag<string>();

            /// <summary>
            /// One instance serves every category, so every logger writes into the same Errors bag.
            /// </summary>
            public ILogger CreateLogger(string categoryName) => this;

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // Only Error-level entries are kept, formatted with the caller's formatter.
                if (logLevel == LogLevel.Error)
                {
                    Errors.Add(formatter(state, exception));
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
