/*
 * Builds a MimeKit message from an EmailMessage and sends it over SMTP with MailKit, using the
 * injected options. Both public send methods take the same path. SetUpMessage fills ${key}
 * placeholders from the tokens, sets an HTML or plain-text body, and adds the attachments and
 * addresses. SendEmail then connects, authenticates when both credentials are set, sends, and
 * disposes the message. Errors raised while sending are logged and returned as false rather than
 * thrown.
 */
namespace Solroren.Email.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Configuration;
    using Microsoft.Extensions.Logging;
    using Models;
    using MailKit.Net.Smtp;
    using MimeKit;
    using Umbraco.Extensions;

    /// <summary>
    /// Very simple email service that can be used as is or inherited from
    /// </summary>
    public class SolrorenEmailService : ISolrorenEmailService
    {
        private readonly ILogger<SolrorenEmailService> _logger;
        private readonly IMailOptions _mailOptions;
        /// <summary>
        /// Matches ${name} and captures name in group 1. The capture stops at the first closing
        /// brace, so "${a}${b}" yields two separate matches.
        /// </summary>
        private readonly Regex _tokenRegex = new Regex(@"\${([^}]+)}", RegexOptions.IgnoreCase);

        /// <summary>
        /// Constructor which takes an instance of <see cref="ILogger"/>
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="mailOptions"></param>
        public SolrorenEmailService(ILogger<SolrorenEmailService> logger, IMailOptions mailOptions)
        {
            _logger = logger;
            _mailOptions = mailOptions;
        }

        /// <summary>
        /// Send a <see cref="EmailMessage"/> as HTML text
        /// </summary>
        /// <param name="message">The message to be sent</param>
        /// <returns></returns>
        public bool SendHtmlText(EmailMessage message)
        {
            MimeMessage email = SetUpMessage(message, true);

            return SendEmail(email);
        }

        /// <summary>
        /// Send a <see cref="EmailMessage"/> as plain text
        /// </summary>
        /// <param name="message">The message to be sent</param>
        /// <returns></returns>
        public bool SendPlainText(EmailMessage message)
        {
            MimeMessage email = SetUpMessage(message, false);

            return SendEmail(email);
        }

        private MimeMessage SetUpMessage(EmailMessage message, bool isHtml)
        {
            var body = message.Content;

            // Check for replacement tokens and replace tokens with values in email body
            if (message.Tokens.Any())
            {
                body = ReplaceTokens(message.Tokens, body);
            }

            var bodyBuilder = new BodyBuilder();

            // Only one body part is set, so the message is either HTML or plain text, never both.
            if(isHtml)
                bodyBuilder.HtmlBody = body;
            else
                    bodyBuilder.TextBody = body;
            
            // Check for attachment and add them if found
            if (message.Attachments.Any())
            {
                foreach (var attachment in message.Attachments)
                {
                    // MimeKit derives the attachment's content type from the extension of the file
                    // name.
                    bodyBuilder.Attachments.Add(attachment.FileName, attachment.Stream);
                }
            }

           var email = new MimeMessage()
            {    
               Subject = message.Subject,
               Body = bodyBuilder.ToMessageBody(),
           };


           // Empty lists add nothing here. With no To or Bcc entries, MailKit's Send throws, and
           // SendEmail reports that as false.
           email.From.AddRange(message.FromAddresses.Select(x => new MailboxAddress(x.Name, x.Address))); 
           email.To.AddRange(message.ToAddresses.Select(x => new MailboxAddress(x.Name, x.Address)));
           email.Bcc.AddRange(message.BccAddresses.Select(x => new MailboxAddress(x.Name, x.Address)));

            return email;
        }

        private bool SendEmail(MimeMessage email)
        {
            try
            {
                using (var smtpClient = new SmtpClient())
                {
                    // With SmtpUseSsl true, the connection is wrapped in SSL from the start. With
                    // false, MailKit upgrades via STARTTLS when the server offers it.
                    smtpClient.Connect(_mailOptions.SmtpServer, _mailOptions.SmtpPort, _mailOptions.SmtpUseSsl);

                    // Authentication runs only when both the username and the password are
                    // non-blank. Otherwise the message is sent without logging in.
                    if (!_mailOptions.SmtpUsername.IsNullOrWhiteSpace() && !_mailOptions.SmtpPassword.IsNullOrWhiteSpace())
                    {
                        smtpClient.Authenticate(_mailOptions.SmtpUsername, _mailOptions.SmtpPassword);
                    }
                    
                    smtpClient.Send(email);

                    // The message is disposed here and again in the catch, so it cannot be resent
                    // after either outcome.
                    email.Dispose();
                }
            }
            catch (Exception ex)
            {
                email.Dispose();
                // The exception is logged and swallowed, so callers see only the false result.
                _logger.LogError(ex, "Unable to send email");
                return false;
            }

            return true;
        }

        private string ReplaceTokens(IEnumerable<EmailToken> tokens, string body)
        {
            return _tokenRegex.Replace(body, match =>
            {
                // The first token whose key matches exactly, case-sensitively, wins, so with
                // duplicate keys the earliest one is used. For example, a token name=Ann turns "Hi
                // ${name}" into "Hi Ann".
                var value = tokens
                    .Where(t => t.Key == match.Groups[1].Value)
                    .Select(t => t.Value)
                    .FirstOrDefault();

                // A placeholder with no matching token, or with a null value, is replaced by an
                // empty string.
                return value?.ToString() ?? string.Empty;
            });
        }
    }
}
