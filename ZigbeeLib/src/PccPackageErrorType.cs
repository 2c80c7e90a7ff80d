/*
 * Enumerates two package error kinds: checksum and counter.
 */
namespace ZigbeeLib
{
    public enum PccPackageErrorType
    {
        Checksum,
        Counter
    }    
}
