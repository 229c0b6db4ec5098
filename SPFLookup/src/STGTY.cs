namespace System.Runtime.InteropServices.ComTypes
{
    // The storage type that IStream.Stat reports; .NET Framework does not define it.
    public enum STGTY
    {
        STGTY_STREAM = 2
    }
}
