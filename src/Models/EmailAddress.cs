/*
 * A display name and address pair, turned into a MailboxAddress when a message is sent.
 */
namespace Solroren.Email.Models
{
    public class EmailAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
}
