namespace SecsGem.Core.EnumData
{
    /// <summary>
    /// HSMS session type, byte 5 of the message header
    /// </summary>
    public enum SType
    {
        Data_Type_Message = 0,
        Select_Req_SelectTheEntityWithWhichCommunicationIsDesired = 1,
        Select_Rsp_ResponseToSelectRequest = 2,
        Deselect_Req_EndCommunicationWithTheEntity = 3,
        Deselect_Rsp_ResponseToDeselectRequest = 4,
        Linktest_Req_TestTheEntity = 5,
        Linktest_Rsp_ResponseToLinktestRequest = 6,
        Reject_Req_RejectAMessage = 7,
        Separate_Req_EndCommunicationImmediately = 9
    }

    /// <summary>
    /// the kind of message the factories build: both are an HSMS data message
    /// </summary>
    public enum HeaderType
    {
        Data,
        SDT
    }

    public enum ValidateType
    {
        Pass,
        UnrecognizedDeviceId,
        UnrecognizedStream,
        UnrecognizedFunction
    }

    /// <summary>
    /// SECS-II item formats, each value is the format code (octal)
    /// </summary>
    public enum ItemType
    {
        L = 0,
        B = 8,
        BOOL = 9,
        A = 16,
        I8 = 24,
        I1 = 25,
        I2 = 26,
        I4 = 28,
        F8 = 32,
        F4 = 36,
        U8 = 40,
        U1 = 41,
        U2 = 42,
        U4 = 44
    }

    public enum EnumStream
    {
        Stream1 = 1,
        Stream2 = 2
    }

    public enum EnumStream1
    {
        Function1 = 1,
        Function2 = 2,
        Function13 = 13,
        Function15 = 15,
        Function17 = 17
    }

    public enum EnumStream2
    {
        Function31 = 31
    }
}

namespace SecsGem.Core.SecsEnumData
{
    /// <summary>
    /// RSDA of S6F24
    /// </summary>
    public enum SecsRSDA
    {
        Acknowledge = 0,
        AlreadyActive = 1,
        NotDefined = 2
    }
}

namespace SecsGem.Core.Enum
{
    public enum ControlState
    {
        OffLine,
        Online_Local,
        Online_Remote
    }
}

namespace SecsGem.Core.DelegateEvent
{
    public delegate void MessageEventHander(int systembyte, SecsMessage msg);

    public delegate bool MessageTriggerEventHander(SecsMessage msg);
}
