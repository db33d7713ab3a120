namespace Solroren.Email.Services
{
    using Models;

    /// <summary>
    /// Simple email service interface to be implemented for sending email
    /// </summary>
    public interface ISolrorenEmailService
    {
        /// <summary>
        /// Send a <see cref="EmailMessage"/> as HTML text
        /// </summary>
        /// <param name="message">The message to be sent</param>
        /// <returns></returns>
        bool SendHtmlText(EmailMessage message);

        /// <summary>
        /// Send a <see cref="EmailMessage"/> as plain text
        /// </summary>
        /// <param name="message">The message to be sent</param>
        /// <returns></returns>
        bool SendPlainText(EmailMessage message);
    }
}
