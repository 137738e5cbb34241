/*
 * XORs every byte into one check byte: {0x01, 0x03} gives 0x02, and empty gives 0.
 */
namespace supplyPanelParametre
{
    public class XORHelper
    {
        /// <summary>
        /// 所有字节的异或校验
        /// </summary>
        public static byte XOR(byte[] datas)
        {
            byte check = 0;
            foreach (byte b in datas)
                check ^= b;
            return check;
        }
    }
}
