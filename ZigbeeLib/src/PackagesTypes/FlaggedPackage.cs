/*
 * Keeps the raw flag-style frame and passes it to ConvertFlaggedFrame for parsing.
 */
namespace ZigbeeLib.PackagesTypes
{
    internal class FlaggedPackage: BasePackage
    {
        public FlaggedPackage(string frm)
        {
            Frame = frm;
            this.ConvertFlaggedFrame(frm);
        }
    }
}
