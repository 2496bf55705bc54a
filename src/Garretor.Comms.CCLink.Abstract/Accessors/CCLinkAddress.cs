namespace Garretor.Comms.Accessors
{
    /// <summary>
    /// CCLink地址
    /// </summary>
    /// <param name="Area">区域类型</param>
    /// <param name="Address">软元件编号(低3字节写入报文)</param>
    public record CCLinkAddress(AreaType Area, int Address);
}
