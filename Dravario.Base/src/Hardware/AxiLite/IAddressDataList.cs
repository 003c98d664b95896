namespace Dravario.Base.Hardware.AxiLite;

/// <summary>
/// Read-only list of register writes; dispose it to release its storage.
/// </summary>
public interface IAddressDataList : IReadOnlyList<AddressData>, IDisposable;
