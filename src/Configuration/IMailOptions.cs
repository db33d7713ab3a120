/*
 * Read-only view of the SMTP settings that the email service uses to connect and authenticate.
 */
namespace Solroren.Email.Configuration
{
    public interface IMailOptions
    {
        string SmtpServer { get; }
        int SmtpPort { get; }
        string SmtpUsername { get; }
        string SmtpPassword { get; }
        bool SmtpUseSsl { get; }

         public const string MailSettings = "Solroren.MailSettings";
    }
}
