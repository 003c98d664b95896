/*
 * A rented list of uint values, sized by count and exposed as IUIntList.
 */
using Dravario.Base.Utils;

namespace Dravario.Base.Hardware.AxiLite;

public class UIntList(int count) : RentedList<uint>(count), IUIntList;
