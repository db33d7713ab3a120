/*
 * Bindable SMTP settings with setters. The defaults point to localhost on port 25, without SSL and
 * without credentials.
 */
namespace Solroren.Email.Configuration
{
    public class MailOptions : IMailOptions
    {
       

        public string SmtpServer { get; set; } = "localhost";
        public int SmtpPort { get; set; } = 25;
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public bool SmtpUseSsl { get; set; }     

       /// <summary>
       /// Name of the configuration section that the composer binds these options from.
       /// </summary>
       public const string MailSettings = "SolrorenMailSettings";
    }
}
