using System;
using Garretor.Comms.Accessors;

namespace Garretor.Comms
{
    internal static class AreaCode
    {
        public static Byte ToAreaCode(this AreaType areaType)
        {
            // Each bit variant is its word code plus one, e.g. WY 0xA0 and WYBit 0xA1. Unlisted
            // types fall back to the WZ code.
            switch (areaType)
            {
                case AreaType.WY:
                    return 0xA0;
                case AreaType.WZ:
                    return 0xB4;
                case AreaType.ZZ:
                    return 0xAF;
                case AreaType.WW:
                    return 0xB0;
                case AreaType.WX:
                    return 0xA8;
                case AreaType.WD:
                    return 0x90;
                case AreaType.WYBit:
                    return 0xA1;
                case AreaType.WZBit:
                    return 0xB5;
                case AreaType.WDBit:
                    return 0x91;
                case AreaType.WXBit:
                    return 0xA9;
                default:
                    return 0xB4;
            }
        }
    }
}
