namespace Solroren.Email.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents a single email message
    /// </summary>
    public class EmailMessage
    {
        /// <summary>
        /// The To addresses
        /// </summary>
        public List<EmailAddress> ToAddresses { get; set; } = new List<EmailAddress>();

        /// <summary>
        /// The From addresses
        /// </summary>
        public List<EmailAddress> FromAddresses { get; set; } = new List<EmailAddress>();


        /// <summary>
        /// The Bcc addresses
        /// </summary>
        public List<EmailAddress> BccAddresses { get; set; } = new List<EmailAddress>();

        /// <summary>
        /// Email subject
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Email content
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Tokens to replace in email content
        /// </summary>
        public List<EmailToken> Tokens { get; set; } = new List<EmailToken>();

        /// <summary>
        /// List of attachments
        /// </summary>
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }
}
