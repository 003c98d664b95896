/*
 * A rented list of AddressData entries, sized by count and exposed as IAddressDataList.
 */
using Dravario.Base.Utils;

namespace Dravario.Base.Hardware.AxiLite;

public class AddressDataList(int count): RentedList<AddressData>(count), IAddressDataList;
