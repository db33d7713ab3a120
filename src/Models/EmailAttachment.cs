/*
 * Pairs a file name with a stream whose content is added to the outgoing message as an attachment.
 */
using System.IO;

namespace Solroren.Email.Models
{
    public class EmailAttachment
    {
        public EmailAttachment(Stream stream, string fileName)
        {
            Stream = stream;
            FileName = fileName;
        }

        public Stream Stream { get; set; }
        public string FileName { get; set; }
    }
}
