/*
 * An immutable key and value that fills a ${key} placeholder in message content. Equality and
 * hashing both combine the key and the value, so two tokens match only when both parts are equal.
 */
namespace Solroren.Email.Models
{
    using System;

    /// <summary>
    /// A key/value pair that represents a token to replaced in an email message
    /// </summary>
    public struct EmailToken : IEquatable<EmailToken>
    {
        public EmailToken(string key, object value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public object Value { get; }

        /// <summary>
        /// Calls Equals directly on Key and Value, so a token with a null key or null value throws
        /// instead of comparing.
        /// </summary>
        public bool Equals(EmailToken other) =>
            Key.Equals(other.Key) && Value.Equals(other.Value);

        public override bool Equals(object obj) =>
            obj is EmailToken other &&
            Equals(other);

        public override string ToString() =>
            $"Email Token [ Key={Key}, Value={Value} ]";

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying the key hash before the XOR makes the key and the value contribute
                // differently. Unchecked lets the multiplication wrap instead of throwing in a
                // checked build.
                return (Key.GetHashCode() * 397) ^ (Value.GetHashCode());
            }
        }
    }
}
