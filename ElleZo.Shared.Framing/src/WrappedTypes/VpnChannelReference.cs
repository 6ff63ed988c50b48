/*
 * Identifies a channel by its Id alone. Equality, hashing and ToString all use Id, so the Id must
 * not change while an instance is a dictionary key.
 */
using System;

namespace ElleZo.Shared.Framing.WrappedTypes;

public sealed class VpnChannelReference
{
    public Guid Id { get; set; }

    public override bool Equals(object obj)
    {
        return obj is VpnChannelReference reference && reference.Id == Id;
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }

    public override string ToString()
    {
        return Id.ToString();
    }
}
