namespace Dravario.Base.Hardware.AxiLite;

/// <summary>
/// Read-only list of 32-bit register values; dispose it to release its storage.
/// </summary>
public interface IUIntList : IReadOnlyList<uint>, IDisposable;
