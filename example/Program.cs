/*
 * Reads the text file named by the first argument, passes it by reflection to a non-public static
 * method together with a fixed method id and a 1024-byte unmanaged buffer, prints the returned
 * code and the UTF-8 output, then frees the buffer and exits with that code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Example
{
    /// <summary>
    /// ネイティブのホストと同じようにKeyManagerProcessを呼び、出力バッファをFreeBufferで解放する
    /// </summary>
    class Program
    {
        const uint MethodId = 1;
        const uint OutSize = 1024;

        static int Main(string[] args)
        {
            var skmScep = typeof(keymanagerScep.SkmScep);
            var process = skmScep.GetMethod("KeyManagerProcess", BindingFlags.NonPublic | BindingFlags.Static);
            var outBuffer = Marshal.AllocHGlobal((int)OutSize);
            // Index 4 starts at zero; after Invoke it is read back as the written size, which
            // relies on reflection copying a ref or out result into the array.
            var parameters = new object[] { MethodId, File.ReadAllText(args[0]), OutSize, outBuffer, 0u };
            var result = (uint)process.Invoke(null, parameters);
            var outSizeResult = (uint)parameters[4];
            // Sizing the array by the reported count, not OutSize, keeps unused buffer bytes out
            // of the printed text.
            var output = new byte[outSizeResult];
            Marshal.Copy(outBuffer, output, 0, output.Length);
            Console.WriteLine("result: " + result);
            Console.WriteLine("output: " + Encoding.UTF8.GetString(output));
            // GetMethod with only a name finds public methods, unlike the lookup above.
            skmScep.GetMethod("FreeBuffer").Invoke(null, new object[] { outBuffer });
            return (int)result;
        }
    }
}
