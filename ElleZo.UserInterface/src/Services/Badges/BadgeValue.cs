/*
 * Gives a badge glyph string value equality: instances whose Value strings are equal, both null
 * included, are equal and hash alike. The badge loop compares the pending and current values this
 * way, so a new instance with the same glyph causes no update.
 */
using System;

namespace ElleZo.UserInterface.Services.Badges
{
    /// <summary>
    /// Represents a value to set to the badge.
    /// </summary>
    public sealed class BadgeValue : IEquatable<BadgeValue>
    {
        /// <summary>
        /// Gets or sets the glyph value set on the badge.
        /// </summary>
        public string Value { get; set; }

        /// <inheritdoc />
        public bool Equals(BadgeValue other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return EqualsInternal(this, other);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (GetType() != obj.GetType())
            {
                return false;
            }

            return EqualsInternal(this, (BadgeValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // A null Value hashes to 0, consistent with two null Values counting as equal.
            return this.Value == null ? 0 : this.Value.GetHashCode();
        }

        private static bool EqualsInternal(BadgeValue left, BadgeValue right)
        {
            // object.Equals accepts null on either side: null and null give true, null and "away"
            // give false.
            return object.Equals(left.Value, right.Value);
        }
    }
}
