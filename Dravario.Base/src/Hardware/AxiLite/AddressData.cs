/*
 * Immutable address and data word pair; ToString prints the address in hex and the data in decimal
 * and hex.
 */
namespace Dravario.Base.Hardware.AxiLite
{
    public readonly struct AddressData
    {
        public readonly uint Address, Data;
        public AddressData(uint address, uint data) => (Address, Data) = (address, data);
        public override string ToString() => $"[0x{Address:X08}] {Data}(0x{Data:X08})";
    }
}
