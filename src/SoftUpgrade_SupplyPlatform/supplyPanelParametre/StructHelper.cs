/*
 * Marshals a struct into unmanaged memory and copies those bytes into a managed array. The finally
 * block frees the buffer even if marshaling throws.
 */
using System;
using System.Runtime.InteropServices;

namespace supplyPanelParametre
{
    public class StructHelper
    {
        /// <summary>
        /// 结构体按 Marshal 布局转为字节数组
        /// </summary>
        public static byte[] StructToBytes(object structObj)
        {
            // This is the marshaled size, which follows the struct's layout attributes and can
            // differ from its managed size.
            int size = Marshal.SizeOf(structObj);
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structObj, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }
    }
}
