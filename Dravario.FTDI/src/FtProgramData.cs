using System;
using System.Text;

namespace Dravario.FTDI;

/// <summary>
/// The class represents the EEPROM program data of an FTDI device.
/// </summary>
public class FtProgramData
{
    /// <summary>
    /// Up to 32 characters describing the device maker.
    /// </summary>
    public string Manufacturer { get; set; } = "";

    /// <summary>
    /// Up to 16 characters describing the manufacturer ID.
    /// </summary>
    public string ManufacturerId { get; set; } = "";

    /// <summary>
    /// Up to 64 characters describing the device.
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Up to 16 characters representing serial number of the device.
    /// </summary>
    public string SerialNumber { get; set; } = "";

    /// <summary>
    /// Initializes a new instance of the <see cref="FtProgramData"/>.
    /// </summary>
    public FtProgramData()
    {
        // Defaults give an all-zero first signature, an all-ones second one and version 0; callers
        // set Version for fields beyond the first group to count.
        Signature1 = 0x00000000;
        Signature2 = 0xffffffff;
        Version = 0;
    }

    /// <summary>
    /// Validates this instance of <see cref="FtProgramData"/> and throws an
    /// exception if a problem is found. If everything is all right nothing is
    /// returned.
    /// </summary>
    public void Validate()
    {
        // The four strings plus one terminator each must fit in 96 bytes, for example 30 + 10 + 40
        // + 12 + 4 = 96 passes and one more character fails.
        if (TotalStringsLength > 96)
        {
            throw new Exception($"The Maximum length of the Manufacturer, "
                + $"ManufacturerId, Description and SerialNumber strings is "
                + $"48 words (1 word = 2 bytes) ({TotalStringsLength} > 96)");
        }

        // Manufacturer and Description each add one to the count, so together they may hold at
        // most 38 characters.
        int temp = Manufacturer.Length + Description.Length + 2;

        if (temp > 40)
        {
            throw new Exception($"The Manufacturer string length plus the "
                + $"Description string length is less than or equal to 40 "
                + $"({temp} > 40)");
        }

        // The serial number is capped at 14 characters, below the 16 the property summary allows.
        if (SerialNumber.Length > 14)
        {
            throw new Exception($"The serial number should be maximum 14 "
                + $"characters long (got {SerialNumber.Length}");
        }
    }

    /// <summary>
    /// Tells if everything is all right.
    /// </summary>
    public bool IsValid
    {
        // Any exception from Validate, not only a rule failure, is reported as false.
        get
        {
            try
            {
                Validate();
            }
            catch
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The 4 counts one null terminator for each of the four strings, matching the bytes appended
    /// after the raw structure.
    /// </summary>
    private int TotalStringsLength =>
        Manufacturer.Length + ManufacturerId.Length + Description.Length +
        SerialNumber.Length + 4;

    /// <summary>
    /// Output layout is the raw structure followed by the four null-terminated strings; each string
    /// field in the structure holds that string's offset from the start of the buffer.
    /// </summary>
    internal unsafe byte[] ToRaw(bool validate = true)
    {
        if (validate)
        {
            Validate();
        }

        // Sized exactly for the structure plus the string bytes with their terminators, so ToRaw
        // and TotalStringsLength must change together.
        var ret = new byte[sizeof(FtProgramDataRaw) + TotalStringsLength];
        fixed (void* ptr = ret)
        {
            FtProgramDataRaw* ptrRaw = (FtProgramDataRaw*)ptr;
            ptrRaw->Signature1 = Signature1;
            ptrRaw->Signature2 = Signature2;
            ptrRaw->Version = Version;
            ptrRaw->VendorId = VendorId;
            ptrRaw->ProductId = ProductId;
            // Offsets chain from the structure size, each adding the previous string's length and
            // one terminator; with a 10-character manufacturer the manufacturer ID starts 11 bytes
            // after it.
            ptrRaw->Manufacturer = sizeof(FtProgramDataRaw);
            ptrRaw->ManufacturerId = ptrRaw->Manufacturer +
                Manufacturer.Length + 1;
            ptrRaw->Description = ptrRaw->ManufacturerId +
                ManufacturerId.Length + 1;
            ptrRaw->SerialNumber = ptrRaw->Description + Description.Length + 1;
            ptrRaw->MaxPower = MaxPower;
            ptrRaw->PnP = PnP;
            ptrRaw->SelfPowered = SelfPowered;
            ptrRaw->RemoteWakeup = RemoteWakeup;
            ptrRaw->Rev4 = Rev4;
            ptrRaw->IsoIn = IsoIn;
            ptrRaw->IsoOut = IsoOut;
            ptrRaw->PullDownEnable = PullDownEnable;
            ptrRaw->SerNumEnable = SerNumEnable;
            ptrRaw->USBVersionEnable = USBVersionEnable;
            ptrRaw->USBVersion = USBVersion;
            ptrRaw->Rev5 = Rev5;
            ptrRaw->IsoInA = IsoInA;
            ptrRaw->IsoInB = IsoInB;
            ptrRaw->IsoOutA = IsoOutA;
            ptrRaw->IsoOutB = IsoOutB;
            ptrRaw->PullDownEnable5 = PullDownEnable5;
            ptrRaw->SerNumEnable5 = SerNumEnable5;
            ptrRaw->USBVersionEnable5 = USBVersionEnable5;
            ptrRaw->USBVersion5 = USBVersion5;
            ptrRaw->AIsHighCurrent = AIsHighCurrent;
            ptrRaw->BIsHighCurrent = BIsHighCurrent;
            ptrRaw->IFAIsFifo = IFAIsFifo;
            ptrRaw->IFAIsFifoTar = IFAIsFifoTar;
            ptrRaw->IFAIsFastSer = IFAIsFastSer;
            ptrRaw->AIsVCP = AIsVCP;
            ptrRaw->IFBIsFifo = IFBIsFifo;
            ptrRaw->IFBIsFifoTar = IFBIsFifoTar;
            ptrRaw->IFBIsFastSer = IFBIsFastSer;
            ptrRaw->BIsVCP = BIsVCP;
            ptrRaw->UseExtOsc = UseExtOsc;
            ptrRaw->HighDriveIOs = HighDriveIOs;
            ptrRaw->EndpointSize = EndpointSize;
            ptrRaw->PullDownEnableR = PullDownEnableR;
            ptrRaw->SerNumEnableR = SerNumEnableR;
            ptrRaw->InvertTXD = InvertTXD;
            ptrRaw->InvertRXD = InvertRXD;
            ptrRaw->InvertRTS = InvertRTS;
            ptrRaw->InvertCTS = InvertCTS;
            ptrRaw->InvertDTR = InvertDTR;
            ptrRaw->InvertDSR = InvertDSR;
            ptrRaw->InvertDCD = InvertDCD;
            ptrRaw->InvertRI = InvertRI;
            ptrRaw->Cbus0 = Cbus0;
            ptrRaw->Cbus1 = Cbus1;
            ptrRaw->Cbus2 = Cbus2;
            ptrRaw->Cbus3 = Cbus3;
            ptrRaw->Cbus4 = Cbus4;
            ptrRaw->RIsD2XX = RIsD2XX;
            ptrRaw->PullDownEnable7 = PullDownEnable7;
            ptrRaw->SerNumEnable7 = SerNumEnable7;
            ptrRaw->ALSlowSlew = ALSlowSlew;
            ptrRaw->ALSchmittInput = ALSchmittInput;
            ptrRaw->ALDriveCurrent = ALDriveCurrent;
            ptrRaw->AHSlowSlew = AHSlowSlew;
            ptrRaw->AHSchmittInput = AHSchmittInput;
            ptrRaw->AHDriveCurrent = AHDriveCurrent;
            ptrRaw->BLSlowSlew = BLSlowSlew;
            ptrRaw->BLSchmittInput = BLSchmittInput;
            ptrRaw->BLDriveCurrent = BLDriveCurrent;
            ptrRaw->BHSlowSlew = BHSlowSlew;
            ptrRaw->BHSchmittInput = BHSchmittInput;
            ptrRaw->BHDriveCurrent = BHDriveCurrent;
            ptrRaw->IFAIsFifo7 = IFAIsFifo7;
            ptrRaw->IFAIsFifoTar7 = IFAIsFifoTar7;
            ptrRaw->IFAIsFastSer7 = IFAIsFastSer7;
            ptrRaw->AIsVCP7 = AIsVCP7;
            ptrRaw->IFBIsFifo7 = IFBIsFifo7;
            ptrRaw->IFBIsFifoTar7 = IFBIsFifoTar7;
            ptrRaw->IFBIsFastSer7 = IFBIsFastSer7;
            ptrRaw->BIsVCP7 = BIsVCP7;
            ptrRaw->PowerSaveEnable = PowerSaveEnable;
            ptrRaw->PullDownEnable8 = PullDownEnable8;
            ptrRaw->SerNumEnable8 = SerNumEnable8;
            ptrRaw->ASlowSlew = ASlowSlew;
            ptrRaw->ASchmittInput = ASchmittInput;
            ptrRaw->ADriveCurrent = ADriveCurrent;
            ptrRaw->BSlowSlew = BSlowSlew;
            ptrRaw->BSchmittInput = BSchmittInput;
            ptrRaw->BDriveCurrent = BDriveCurrent;
            ptrRaw->CSlowSlew = CSlowSlew;
            ptrRaw->CSchmittInput = CSchmittInput;
            ptrRaw->CDriveCurrent = CDriveCurrent;
            ptrRaw->DSlowSlew = DSlowSlew;
            ptrRaw->DSchmittInput = DSchmittInput;
            ptrRaw->DDriveCurrent = DDriveCurrent;
            ptrRaw->ARIIsTXDEN = ARIIsTXDEN;
            ptrRaw->BRIIsTXDEN = BRIIsTXDEN;
            ptrRaw->CRIIsTXDEN = CRIIsTXDEN;
            ptrRaw->DRIIsTXDEN = DRIIsTXDEN;
            ptrRaw->AIsVCP8 = AIsVCP8;
            ptrRaw->BIsVCP8 = BIsVCP8;
            ptrRaw->CIsVCP8 = CIsVCP8;
            ptrRaw->DIsVCP8 = DIsVCP8;
            ptrRaw->PullDownEnableH = PullDownEnableH;
            ptrRaw->SerNumEnableH = SerNumEnableH;
            ptrRaw->ACSlowSlewH = ACSlowSlewH;
            ptrRaw->ACSchmittInputH = ACSchmittInputH;
            ptrRaw->ACDriveCurrentH = ACDriveCurrentH;
            ptrRaw->ADSlowSlewH = ADSlowSlewH;
            ptrRaw->ADSchmittInputH = ADSchmittInputH;
            ptrRaw->ADDriveCurrentH = ADDriveCurrentH;
            ptrRaw->Cbus0H = Cbus0H;
            ptrRaw->Cbus1H = Cbus1H;
            ptrRaw->Cbus2H = Cbus2H;
            ptrRaw->Cbus3H = Cbus3H;
            ptrRaw->Cbus4H = Cbus4H;
            ptrRaw->Cbus5H = Cbus5H;
            ptrRaw->Cbus6H = Cbus6H;
            ptrRaw->Cbus7H = Cbus7H;
            ptrRaw->Cbus8H = Cbus8H;
            ptrRaw->Cbus9H = Cbus9H;
            ptrRaw->IsFifoH = IsFifoH;
            ptrRaw->IsFifoTarH = IsFifoTarH;
            ptrRaw->IsFastSerH = IsFastSerH;
            ptrRaw->IsFT1248H = IsFT1248H;
            ptrRaw->FT1248CpolH = FT1248CpolH;
            ptrRaw->FT1248LsbH = FT1248LsbH;
            ptrRaw->FT1248FlowControlH = FT1248FlowControlH;
            ptrRaw->IsVCPH = IsVCPH;
            ptrRaw->PowerSaveEnableH = PowerSaveEnableH;
        }

        // Strings are written in the same order as the offsets above; each char is cut to its low
        // byte, so characters above 255 lose their upper bits.
        int index = sizeof(FtProgramDataRaw);
        for (int ii = 0; ii < Manufacturer.Length; ii++)
        {
            ret[index++] = (byte)Manufacturer[ii];
        }
        ret[index++] = 0;

        for (int ii = 0; ii < ManufacturerId.Length; ii++)
        {
            ret[index++] = (byte)ManufacturerId[ii];
        }
        ret[index++] = 0;

        for (int ii = 0; ii < Description.Length; ii++)
        {
            ret[index++] = (byte)Description[ii];
        }
        ret[index++] = 0;

        for (int ii = 0; ii < SerialNumber.Length; ii++)
        {
            ret[index++] = (byte)SerialNumber[ii];
        }
        ret[index++] = 0;

        return ret;
    }

    /// <summary>
    /// The buffer must hold at least a full raw structure, as it is read through a pointer without
    /// a length check.
    /// </summary>
    internal unsafe void FromRaw(byte[] raw)
    {
        int positionManufacturer;
        int positionManufacturerId;
        int positionDescription;
        int positionSerialNumber;

        fixed (byte* ptr = raw)
        {
            FtProgramDataRaw* ptrRaw = (FtProgramDataRaw*)ptr;
            // String positions are read as offsets into raw, the same layout ToRaw writes.
            positionManufacturer = (int)ptrRaw->Manufacturer;
            positionManufacturerId = (int)ptrRaw->ManufacturerId;
            positionDescription = (int)ptrRaw->Description;
            positionSerialNumber = (int)ptrRaw->SerialNumber;
            Signature1 = ptrRaw->Signature1;
            Signature2 = ptrRaw->Signature2;
            Version = ptrRaw->Version;
            VendorId = ptrRaw->VendorId;
            ProductId = ptrRaw->ProductId;
            MaxPower = ptrRaw->MaxPower;
            PnP = ptrRaw->PnP;
            SelfPowered = ptrRaw->SelfPowered;
            RemoteWakeup = ptrRaw->RemoteWakeup;
            Rev4 = ptrRaw->Rev4;
            IsoIn = ptrRaw->IsoIn;
            IsoOut = ptrRaw->IsoOut;
            PullDownEnable = ptrRaw->PullDownEnable;
            SerNumEnable = ptrRaw->SerNumEnable;
            USBVersionEnable = ptrRaw->USBVersionEnable;
            USBVersion = ptrRaw->USBVersion;
            Rev5 = ptrRaw->Rev5;
            IsoInA = ptrRaw->IsoInA;
            IsoInB = ptrRaw->IsoInB;
            IsoOutA = ptrRaw->IsoOutA;
            IsoOutB = ptrRaw->IsoOutB;
            PullDownEnable5 = ptrRaw->PullDownEnable5;
            SerNumEnable5 = ptrRaw->SerNumEnable5;
            USBVersionEnable5 = ptrRaw->USBVersionEnable5;
            USBVersion5 = ptrRaw->USBVersion5;
            AIsHighCurrent = ptrRaw->AIsHighCurrent;
            BIsHighCurrent = ptrRaw->BIsHighCurrent;
            IFAIsFifo = ptrRaw->IFAIsFifo;
            IFAIsFifoTar = ptrRaw->IFAIsFifoTar;
            IFAIsFastSer = ptrRaw->IFAIsFastSer;
            AIsVCP = ptrRaw->AIsVCP;
            IFBIsFifo = ptrRaw->IFBIsFifo;
            IFBIsFifoTar = ptrRaw->IFBIsFifoTar;
            IFBIsFastSer = ptrRaw->IFBIsFastSer;
            BIsVCP = ptrRaw->BIsVCP;
            UseExtOsc = ptrRaw->UseExtOsc;
            HighDriveIOs = ptrRaw->HighDriveIOs;
            EndpointSize = ptrRaw->EndpointSize;
            PullDownEnableR = ptrRaw->PullDownEnableR;
            SerNumEnableR = ptrRaw->SerNumEnableR;
            InvertTXD = ptrRaw->InvertTXD;
            InvertRXD = ptrRaw->InvertRXD;
            InvertRTS = ptrRaw->InvertRTS;
            InvertCTS = ptrRaw->InvertCTS;
            InvertDTR = ptrRaw->InvertDTR;
            InvertDSR = ptrRaw->InvertDSR;
            InvertDCD = ptrRaw->InvertDCD;
            InvertRI = ptrRaw->InvertRI;
            Cbus0 = ptrRaw->Cbus0;
            Cbus1 = ptrRaw->Cbus1;
            Cbus2 = ptrRaw->Cbus2;
            Cbus3 = ptrRaw->Cbus3;
            Cbus4 = ptrRaw->Cbus4;
            RIsD2XX = ptrRaw->RIsD2XX;
            PullDownEnable7 = ptrRaw->PullDownEnable7;
            SerNumEnable7 = ptrRaw->SerNumEnable7;
            ALSlowSlew = ptrRaw->ALSlowSlew;
            ALSchmittInput = ptrRaw->ALSchmittInput;
            ALDriveCurrent = ptrRaw->ALDriveCurrent;
            AHSlowSlew = ptrRaw->AHSlowSlew;
            AHSchmittInput = ptrRaw->AHSchmittInput;
            AHDriveCurrent = ptrRaw->AHDriveCurrent;
            BLSlowSlew = ptrRaw->BLSlowSlew;
            BLSchmittInput = ptrRaw->BLSchmittInput;
            BLDriveCurrent = ptrRaw->BLDriveCurrent;
            BHSlowSlew = ptrRaw->BHSlowSlew;
            BHSchmittInput = ptrRaw->BHSchmittInput;
            BHDriveCurrent = ptrRaw->BHDriveCurrent;
            IFAIsFifo7 = ptrRaw->IFAIsFifo7;
            IFAIsFifoTar7 = ptrRaw->IFAIsFifoTar7;
            IFAIsFastSer7 = ptrRaw->IFAIsFastSer7;
            AIsVCP7 = ptrRaw->AIsVCP7;
            IFBIsFifo7 = ptrRaw->IFBIsFifo7;
            IFBIsFifoTar7 = ptrRaw->IFBIsFifoTar7;
            IFBIsFastSer7 = ptrRaw->IFBIsFastSer7;
            BIsVCP7 = ptrRaw->BIsVCP7;
            PowerSaveEnable = ptrRaw->PowerSaveEnable;
            PullDownEnable8 = ptrRaw->PullDownEnable8;
            SerNumEnable8 = ptrRaw->SerNumEnable8;
            ASlowSlew = ptrRaw->ASlowSlew;
            ASchmittInput = ptrRaw->ASchmittInput;
            ADriveCurrent = ptrRaw->ADriveCurrent;
            BSlowSlew = ptrRaw->BSlowSlew;
            BSchmittInput = ptrRaw->BSchmittInput;
            BDriveCurrent = ptrRaw->BDriveCurrent;
            CSlowSlew = ptrRaw->CSlowSlew;
            CSchmittInput = ptrRaw->CSchmittInput;
            CDriveCurrent = ptrRaw->CDriveCurrent;
            DSlowSlew = ptrRaw->DSlowSlew;
            DSchmittInput = ptrRaw->DSchmittInput;
            DDriveCurrent = ptrRaw->DDriveCurrent;
            ARIIsTXDEN = ptrRaw->ARIIsTXDEN;
            BRIIsTXDEN = ptrRaw->BRIIsTXDEN;
            CRIIsTXDEN = ptrRaw->CRIIsTXDEN;
            DRIIsTXDEN = ptrRaw->DRIIsTXDEN;
            AIsVCP8 = ptrRaw->AIsVCP8;
            BIsVCP8 = ptrRaw->BIsVCP8;
            CIsVCP8 = ptrRaw->CIsVCP8;
            DIsVCP8 = ptrRaw->DIsVCP8;
            PullDownEnableH = ptrRaw->PullDownEnableH;
            SerNumEnableH = ptrRaw->SerNumEnableH;
            ACSlowSlewH = ptrRaw->ACSlowSlewH;
            ACSchmittInputH = ptrRaw->ACSchmittInputH;
            ACDriveCurrentH = ptrRaw->ACDriveCurrentH;
            ADSlowSlewH = ptrRaw->ADSlowSlewH;
            ADSchmittInputH = ptrRaw->ADSchmittInputH;
            ADDriveCurrentH = ptrRaw->ADDriveCurrentH;
            Cbus0H = ptrRaw->Cbus0H;
            Cbus1H = ptrRaw->Cbus1H;
            Cbus2H = ptrRaw->Cbus2H;
            Cbus3H = ptrRaw->Cbus3H;
            Cbus4H = ptrRaw->Cbus4H;
            Cbus5H = ptrRaw->Cbus5H;
            Cbus6H = ptrRaw->Cbus6H;
            Cbus7H = ptrRaw->Cbus7H;
            Cbus8H = ptrRaw->Cbus8H;
            Cbus9H = ptrRaw->Cbus9H;
            IsFifoH = ptrRaw->IsFifoH;
            IsFifoTarH = ptrRaw->IsFifoTarH;
            IsFastSerH = ptrRaw->IsFastSerH;
            IsFT1248H = ptrRaw->IsFT1248H;
            FT1248CpolH = ptrRaw->FT1248CpolH;
            FT1248LsbH = ptrRaw->FT1248LsbH;
            FT1248FlowControlH = ptrRaw->FT1248FlowControlH;
            IsVCPH = ptrRaw->IsVCPH;
            PowerSaveEnableH = ptrRaw->PowerSaveEnableH;
        }

        var sb = new StringBuilder(100);
        // Reads bytes from i0 up to a null or the end of raw, one char per byte; a missing
        // terminator yields the rest of the buffer and an offset past the end yields an empty
        // string.
        string copy(int i0)
        {
            sb.Clear();
            for (int i = i0; i < raw.Length; i++)
            {
                if (raw[i] == 0)
                {
                    break;
                }

                sb.Append((char)raw[i]);
            }

            return sb.ToString();
        }

        Manufacturer = copy(positionManufacturer);
        ManufacturerId = copy(positionManufacturerId);
        Description = copy(positionDescription);
        SerialNumber = copy(positionSerialNumber);
    }

    /// <summary>
    /// A Signature 1. valid only if the Version is greater than 0
    /// </summary>
    public uint Signature1 { get; set; }

    /// <summary>
    /// Another Signature. Valid only if the Version is greater than 0.
    /// </summary>
    public uint Signature2 { get; set; }

    /// <summary>
    /// Indicates what fields are valid in the structure. Version == 0 is only
    /// for FT232 devices. Version == 0x00000001 is valid for all devices.
    /// </summary>
    public uint Version { get; set; }

    /// <summary>
    /// The vendor ID.
    /// </summary>
    public ushort VendorId { get; set; }

    /// <summary>
    /// The product ID.
    /// </summary>
    public ushort ProductId { get; set; }

    /// <summary>
    /// The maximum power to draw from the USB bus.
    /// </summary>
    public ushort MaxPower { get; set; }

    /// <summary>
    /// The Plug-and-Play descriptor.
    /// </summary>
    public ushort PnP { get; set; }

    /// <summary>
    /// SelfPowered
    /// </summary>
    public ushort SelfPowered { get; set; }

    /// <summary>
    /// RemoteWakeup by the device.
    /// </summary>
    public ushort RemoteWakeup { get; set; }

    /// <summary>
    /// Device revision number.
    /// </summary>
    public byte Rev4 { get; set; }

    /// <summary>
    /// The isochronous input in the interface descriptor.
    /// </summary>
    public byte IsoIn { get; set; }

    /// <summary>
    /// The isochronous output in the interface descriptor.
    /// </summary>
    public byte IsoOut { get; set; }

    /// <summary>
    /// Interface(s) D2XX configuration.
    /// </summary>
    public byte PullDownEnable { get; set; }

    /// <summary>
    /// SerNumEnable
    /// </summary>
    public byte SerNumEnable { get; set; }

    /// <summary>
    /// Not used?
    /// </summary>
    public byte USBVersionEnable { get; set; }

    /// <summary>
    /// Not used?
    /// </summary>
    public ushort USBVersion { get; set; }

    /// <summary>
    /// Device revision number.
    /// </summary>
    public byte Rev5 { get; set; }

    /// <summary>
    /// The isochronous input in the interface descriptor for Interface A.
    /// </summary>
    public byte IsoInA { get; set; }

    /// <summary>
    /// The isochronous input in the interface descriptor for Interface B.
    /// </summary>
    public byte IsoInB { get; set; }

    /// <summary>
    /// The isochronous output in the interface descriptor for Interface A.
    /// </summary>
    public byte IsoOutA { get; set; }

    /// <summary>
    /// The isochronous output in the interface descriptor for Interface B.
    /// </summary>
    public byte IsoOutB { get; set; }

    /// <summary>
    /// Interface(s) D2XX configuration.
    /// </summary>
    public byte PullDownEnable5 { get; set; }

    /// <summary>
    /// SerNumEnable
    /// </summary>
    public byte SerNumEnable5 { get; set; }

    /// <summary>
    /// Not used?
    /// </summary>
    public byte USBVersionEnable5 { get; set; }

    /// <summary>
    /// Not used?
    /// </summary>
    public ushort USBVersion5 { get; set; }

    /// <summary>
    /// Limit interface A to max low power.
    /// </summary>
    public byte AIsHighCurrent { get; set; }

    /// <summary>
    /// Limit interface B to max low power.
    /// </summary>
    public byte BIsHighCurrent { get; set; }

    /// <summary>
    /// Is interface A a FIFO?
    /// </summary>
    public byte IFAIsFifo { get; set; }

    /// <summary>
    /// Is interface A in FIFO target mode?
    /// </summary>
    public byte IFAIsFifoTar { get; set; }

    /// <summary>
    /// Is interface A in fast serial mode?
    /// </summary>
    public byte IFAIsFastSer { get; set; }

    /// <summary>
    /// Is interface A a Virtual Com Port?
    /// </summary>
    public byte AIsVCP { get; set; }

    /// <summary>
    /// Is interface B a FIFO?
    /// </summary>
    public byte IFBIsFifo { get; set; }

    /// <summary>
    /// Is interface B in FIFO target mode?
    /// </summary>
    public byte IFBIsFifoTar { get; set; }

    /// <summary>
    /// Is interface B in fast serial mode?
    /// </summary>
    public byte IFBIsFastSer { get; set; }

    /// <summary>
    /// Is interface B a Virtual Com Port?
    /// </summary>
    public byte BIsVCP { get; set; }

    /// <summary>
    /// Use external oscillator for clock management.
    /// </summary>
    public byte UseExtOsc { get; set; }

    /// <summary>
    /// High Drive I/Os.
    /// </summary>
    public byte HighDriveIOs { get; set; }

    /// <summary>
    /// The endpoint size.
    /// </summary>
    public byte EndpointSize { get; set; }

    /// <summary>
    /// Used only on FT232R devices.
    /// </summary>
    public byte PullDownEnableR { get; set; }

    /// <summary>
    /// Used only on FT232R devices.
    /// </summary>
    public byte SerNumEnableR { get; set; }

    /// <summary>
    /// Invert TXD.
    /// </summary>
    public byte InvertTXD { get; set; }

    /// <summary>
    /// Invert RXD.
    /// </summary>
    public byte InvertRXD { get; set; }

    /// <summary>
    /// Invert RTS.
    /// </summary>
    public byte InvertRTS { get; set; }

    /// <summary>
    /// Invert CTS.
    /// </summary>
    public byte InvertCTS { get; set; }

    /// <summary>
    /// Invert DTR.
    /// </summary>
    public byte InvertDTR { get; set; }

    /// <summary>
    /// Invert DSR.
    /// </summary>
    public byte InvertDSR { get; set; }

    /// <summary>
    /// Invert DCD.
    /// </summary>
    public byte InvertDCD { get; set; }

    /// <summary>
    /// Invert RI.
    /// </summary>
    public byte InvertRI { get; set; }

    /// <summary>
    /// Cbus0
    /// </summary>
    public byte Cbus0 { get; set; }

    /// <summary>
    /// Cbus1
    /// </summary>
    public byte Cbus1 { get; set; }

    /// <summary>
    /// Cbus2
    /// </summary>
    public byte Cbus2 { get; set; }

    /// <summary>
    /// Cbus3
    /// </summary>
    public byte Cbus3 { get; set; }

    /// <summary>
    /// Cbus4
    /// </summary>
    public byte Cbus4 { get; set; }

    /// <summary>
    /// From rev4 onwards
    /// </summary>
    public byte RIsD2XX { get; set; }

    /// <summary>
    /// Pull down enable for eeprom configured.
    /// </summary>
    public byte PullDownEnable7 { get; set; }

    /// <summary>
    /// SerNum enable for eeprom configured.
    /// </summary>
    public byte SerNumEnable7 { get; set; }

    /// <summary>
    /// FT2232H C(ALSlowSlew)
    /// </summary>
    public byte ALSlowSlew { get; set; }

    /// <summary>
    /// FT2232H C(ALSchmittInput)
    /// </summary>
    public byte ALSchmittInput { get; set; }

    /// <summary>
    /// FT2232H C(ALDriveCurrent)
    /// </summary>
    public byte ALDriveCurrent { get; set; }

    /// <summary>
    /// FT2232H C(AHSlowSlew)
    /// </summary>
    public byte AHSlowSlew { get; set; }

    /// <summary>
    /// FT2232H C(AHSchmittInput)
    /// </summary>
    public byte AHSchmittInput { get; set; }

    /// <summary>
    /// FT2232H C(AHDriveCurrent)
    /// </summary>
    public byte AHDriveCurrent { get; set; }

    /// <summary>
    /// FT2232H C(BLSlowSlew)
    /// </summary>
    public byte BLSlowSlew { get; set; }

    /// <summary>
    /// FT2232H C(BLSchmittInput)
    /// </summary>
    public byte BLSchmittInput { get; set; }

    /// <summary>
    /// FT2232H C(BLDriveCurrent)
    /// </summary>
    public byte BLDriveCurrent { get; set; }

    /// <summary>
    /// FT2232H C(BHSlowSlew)
    /// </summary>
    public byte BHSlowSlew { get; set; }

    /// <summary>
    /// FT2232H C(BHSchmittInput)
    /// </summary>
    public byte BHSchmittInput { get; set; }

    /// <summary>
    /// FT2232H C(BHDriveCurrent)
    /// </summary>
    public byte BHDriveCurrent { get; set; }

    /// <summary>
    /// Is interface A a FIFO?
    /// </summary>
    public byte IFAIsFifo7 { get; set; }

    /// <summary>
    /// Is interface A in FIFO target mode?
    /// </summary>
    public byte IFAIsFifoTar7 { get; set; }

    /// <summary>
    /// Is interface A in fast serial mode?
    /// </summary>
    public byte IFAIsFastSer7 { get; set; }

    /// <summary>
    /// Is interface A a Virtual Com Port?
    /// </summary>
    public byte AIsVCP7 { get; set; }

    /// <summary>
    /// Is interface B a FIFO?
    /// </summary>
    public byte IFBIsFifo7 { get; set; }

    /// <summary>
    /// Is interface B in FIFO target mode?
    /// </summary>
    public byte IFBIsFifoTar7 { get; set; }

    /// <summary>
    /// Is interface B in fast serial mode?
    /// </summary>
    public byte IFBIsFastSer7 { get; set; }

    /// <summary>
    /// Is interface B a Virtual Com Port?
    /// </summary>
    public byte BIsVCP7 { get; set; }

    /// <summary>
    /// Power Save enable
    /// </summary>
    public byte PowerSaveEnable { get; set; }

    /// <summary>
    /// Pull down enable (FT2232H C)
    /// </summary>
    public byte PullDownEnable8 { get; set; }

    /// <summary>
    /// Serial number enable (FT2232H C)
    /// </summary>
    public byte SerNumEnable8 { get; set; }

    /// <summary>
    /// FT2232H D(ASlowSlew)
    /// </summary>
    public byte ASlowSlew { get; set; }

    /// <summary>
    /// FT2232H D(ASchmittInput)
    /// </summary>
    public byte ASchmittInput { get; set; }

    /// <summary>
    /// FT2232H D(ADriveCurrent)
    /// </summary>
    public byte ADriveCurrent { get; set; }

    /// <summary>
    /// FT2232H D(BSlowSlew)
    /// </summary>
    public byte BSlowSlew { get; set; }

    /// <summary>
    /// FT2232H D(BSchmittInput)
    /// </summary>
    public byte BSchmittInput { get; set; }

    /// <summary>
    /// FT2232H D(BDriveCurrent)
    /// </summary>
    public byte BDriveCurrent { get; set; }

    /// <summary>
    /// FT2232H D(CSlowSlew)
    /// </summary>
    public byte CSlowSlew { get; set; }

    /// <summary>
    /// FT2232H D(CSchmittInput)
    /// </summary>
    public byte CSchmittInput { get; set; }

    /// <summary>
    /// FT2232H D(CDriveCurrent)
    /// </summary>
    public byte CDriveCurrent { get; set; }

    /// <summary>
    /// FT2232H D(DSlowSlew)
    /// </summary>
    public byte DSlowSlew { get; set; }

    /// <summary>
    /// FT2232H D(DSchmittInput)
    /// </summary>
    public byte DSchmittInput { get; set; }

    /// <summary>
    /// FT2232H D(DDriveCurrent)
    /// </summary>
    public byte DDriveCurrent { get; set; }

    /// <summary>
    /// Not used?
    /// </summary>
    public byte ARIIsTXDEN { get; set; }

    /// <summary>
    /// Not used?
    /// </summary>
    public byte BRIIsTXDEN { get; set; }

    /// <summary>
    /// Not used?
    /// </summary>
    public byte CRIIsTXDEN { get; set; }

    /// <summary>
    /// Not used?
    /// </summary>
    public byte DRIIsTXDEN { get; set; }

    /// <summary>
    /// Is channel A a VCP?
    /// </summary>
    public byte AIsVCP8 { get; set; }

    /// <summary>
    /// Is channel B a VCP?
    /// </summary>
    public byte BIsVCP8 { get; set; }

    /// <summary>
    /// Is channel C a VCP?
    /// </summary>
    public byte CIsVCP8 { get; set; }

    /// <summary>
    /// Is channel D a VCP?
    /// </summary>
    public byte DIsVCP8 { get; set; }

    /// <summary>
    /// Pull down enable for eeprom configured.
    /// </summary>
    public byte PullDownEnableH { get; set; }

    /// <summary>
    /// SerNum enable for eeprom configured.
    /// </summary>
    public byte SerNumEnableH { get; set; }

    /// <summary>
    /// FT232H C(ACSlowSlew)
    /// </summary>
    public byte ACSlowSlewH { get; set; }

    /// <summary>
    /// FT232H C(ACSchmittInput)
    /// </summary>
    public byte ACSchmittInputH { get; set; }

    /// <summary>
    /// FT232H C(ACDriveCurrent)
    /// </summary>
    public byte ACDriveCurrentH { get; set; }

    /// <summary>
    /// FT232H C(ADSlowSlew)
    /// </summary>
    public byte ADSlowSlewH { get; set; }

    /// <summary>
    /// FT232H C(ADSchmittInput)
    /// </summary>
    public byte ADSchmittInputH { get; set; }

    /// <summary>
    /// FT232H C(ADDriveCurrent)
    /// </summary>
    public byte ADDriveCurrentH { get; set; }

    /// <summary>
    /// Cbus0
    /// </summary>
    public byte Cbus0H { get; set; }

    /// <summary>
    /// Cbus1
    /// </summary>
    public byte Cbus1H { get; set; }

    /// <summary>
    /// Cbus2
    /// </summary>
    public byte Cbus2H { get; set; }

    /// <summary>
    /// Cbus3
    /// </summary>
    public byte Cbus3H { get; set; }

    /// <summary>
    /// Cbus4
    /// </summary>
    public byte Cbus4H { get; set; }

    /// <summary>
    /// Cbus5
    /// </summary>
    public byte Cbus5H { get; set; }

    /// <summary>
    /// Cbus6
    /// </summary>
    public byte Cbus6H { get; set; }

    /// <summary>
    /// Cbus7
    /// </summary>
    public byte Cbus7H { get; set; }

    /// <summary>
    /// Cbus8
    /// </summary>
    public byte Cbus8H { get; set; }

    /// <summary>
    /// Cbus9
    /// </summary>
    public byte Cbus9H { get; set; }

    /// <summary>
    /// Is channel C a FIFO?
    /// </summary>
    public byte IsFifoH { get; set; }

    /// <summary>
    /// Is channel C in FIFO target mode?
    /// </summary>
    public byte IsFifoTarH { get; set; }

    /// <summary>
    /// Is channel C in fast serial mode?
    /// </summary>
    public byte IsFastSerH { get; set; }

    /// <summary>
    /// Is channel C in FT1248 mode?
    /// </summary>
    public byte IsFT1248H { get; set; }

    /// <summary>
    /// FT1248 clock polarity
    /// </summary>
    public byte FT1248CpolH { get; set; }

    /// <summary>
    /// FT1248 data/clock order
    /// </summary>
    public byte FT1248LsbH { get; set; }

    /// <summary>
    /// FT1248 flow control enable
    /// </summary>
    public byte FT1248FlowControlH { get; set; }

    /// <summary>
    /// Is channel C a VCP?
    /// </summary>
    public byte IsVCPH { get; set; }

    /// <summary>
    /// Power Save enable (ric)
    /// </summary>
    public byte PowerSaveEnableH { get; set; }
}
