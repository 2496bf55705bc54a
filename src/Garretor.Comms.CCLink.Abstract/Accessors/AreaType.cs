/*
 * Lists the area kinds that a CCLinkAddress is built from, as in new CCLinkAddress(AreaType.WZ,
 * 100).
 */
namespace Garretor.Comms.Accessors
{
    /// <summary>
    /// 区域类型(对应的软元件见AreaCode)
    /// </summary>
    public enum AreaType
    {
        WY,
        WZ,
        ZZ,
        WW,
        WX,
        WD,
        WYBit,
        WZBit,
        WDBit,
        WXBit,
        W_Area,
    }
}
