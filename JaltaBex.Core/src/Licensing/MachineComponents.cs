namespace JaltaBex.Core.Licensing;

/// <summary>
/// As peças do computador que identificam a máquina, lidas do WMI por <c>MachineReader</c>. Cada valor é
/// null quando o Windows não o informa.
/// </summary>
public sealed record MachineComponents(
    string? SystemUuid,
    string? BoardManufacturer,
    string? BoardProduct,
    string? BoardSerial,
    string? BiosManufacturer,
    string? BiosSerial,
    string? CpuProcessorId,
    string? CpuName);
