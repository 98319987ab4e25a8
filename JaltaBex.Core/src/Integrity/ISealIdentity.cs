/*
 * Contract that exposes a public identifier string. Implementers decide how the identifier is
 * formed.
 */
namespace JaltaBex.Core.Integrity;

public interface ISealIdentity
{
    string PublicId { get; }
}
