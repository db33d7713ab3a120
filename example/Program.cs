/*
 * Builds one email from the command line and sends it through the library's service the way a
 * hosting site would. Flags are pulled out first; the remaining positional arguments give the
 * sender, recipients, subject, body and tokens. appsettings.json is then read, Umbraco's builder
 * runs every composer found in the entry assembly, and the built provider supplies
 * ISolrorenEmailService. The exit code is 0 when the service reports success, 1 when it reports
 * failure and 2 when fewer than four positional arguments remain.
 */
namespace Solroren.Email.Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;
    using MimeKit;
    using Models;
    using Services;
    using Umbraco.Cms.Core.Composing;
    using Umbraco.Cms.Core.DependencyInjection;

    /// <summary>
    /// Stands in for the Umbraco site: does the host's part (configuration, logging, Umbraco's
    /// composer discovery) and sends one message built from the command line.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "usage: [--html] [--bcc ADDRESSES] [--attach FILE]... FROM TO SUBJECT CONTENT [NAME=VALUE]...";

        public static int Main(string[] args)
        {
            var html = false;
            var bcc = new List<EmailAddress>();
            var attachments = new List<EmailAttachment>();
            var rest = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                // A trailing "--bcc" or "--attach" with no following value fails the bounds check
                // and is kept as a positional argument.
                if (args[i] == "--html")
                    html = true;
                else if (args[i] == "--bcc" && i + 1 < args.Length)
                    bcc.AddRange(Addresses(args[++i]));
                else if (args[i] == "--attach" && i + 1 < args.Length)
                    attachments.Add(new EmailAttachment(File.OpenRead(args[++i]), Path.GetFileName(args[i])));
                else
                    rest.Add(args[i]);
            }

            // From, To, Subject and Content are required; anything after them is a token.
            if (rest.Count < 4)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // Each token splits only at its first '=', so "a=b=c" gives name "a" and value "b=c",
            // and "flag" gives value null.
            var message = new EmailMessage
            {
                FromAddresses = Addresses(rest[0]),
                ToAddresses = Addresses(rest[1]),
                BccAddresses = bcc,
                Subject = rest[2],
                Content = rest[3],
                Tokens = rest.Skip(4).Select(t => t.Split('=', 2)).Select(t => new EmailToken(t[0], t.Length > 1 ? t[1] : null)).ToList(),
                Attachments = attachments,
            };

            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();
            var services = new ServiceCollection();
            services.AddLogging(logging => logging.AddConsole());

            // The null factory silences the composer-discovery logging, so only the services' own
            // logging reaches the console.
            ILoggerFactory loggerFactory = NullLoggerFactory.Instance;
            var assemblyProvider = new DefaultUmbracoAssemblyProvider(Assembly.GetEntryAssembly(), loggerFactory, null);
            var typeFinder = new TypeFinder(loggerFactory.CreateLogger<TypeFinder>(), assemblyProvider, null, null);
            var builder = new UmbracoBuilder(services, config, new TypeLoader(typeFinder, loggerFactory.CreateLogger<TypeLoader>()));
            // Composers must be added and the builder built before BuildServiceProvider, or the
            // email service is not registered.
            builder.AddComposers();
            builder.Build();

            bool sent;
            // Disposing the provider flushes the console logger before the result is printed.
            using (var provider = services.BuildServiceProvider())
            {
                // GetRequiredService throws if no composer registered the interface.
                var emailService = provider.GetRequiredService<ISolrorenEmailService>();
                sent = html ? emailService.SendHtmlText(message) : emailService.SendPlainText(message);
            }

            Console.WriteLine(sent ? "sent" : "not sent");
            return sent ? 0 : 1;
        }

        /// <summary>
        /// Parses a list such as "Ann &lt;ann@example.org&gt;, bob@example.org".
        /// </summary>
        private static List<EmailAddress> Addresses(string list) =>
            InternetAddressList.Parse(list).Mailboxes
                .Select(m => new EmailAddress { Name = m.Name, Address = m.Address })
                .ToList();
    }
}
