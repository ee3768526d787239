using System.IO;

namespace Security.WinTrust
{
    enum UnionChoice
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5,
    }

    enum UiChoice
    {
        All = 1,
        NoUI,
        NoBad,
        NoGood,
    }

    enum RevocationCheckFlags
    {
        None = 0x00000000,
        WholeChain = 0x00000001,
    }

    enum StateAction
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004,
    }

    enum TrustProviderFlags
    {
        UseIE4Trust = 0x00000001,
        NoIE4Chain = 0x00000002,
        NoPolicyUsage = 0x00000004,
        RevocationCheckNone = 0x00000010,
        RevocationCheckEndCert = 0x00000020,
        RevocationCheckChain = 0x00000040,
        RecovationCheckChainExcludeRoot = 0x00000080,
        Safer = 0x00000100,
        HashOnly = 0x00000200,
        UseDefaultOSVerCheck = 0x00000400,
        LifetimeSigning = 0x00000800,
    }

    enum UIContext
    {
        Execute = 0,
        Install = 1,
    }

    enum AllocMethod
    {
        HGlobal,
        CoTaskMem,
    }
}
