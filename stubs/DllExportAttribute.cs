// スタブ: DllExport ビルドツール(ネイティブエクスポートを生成する)の属性の代わり。
// パッケージレジストリにないため、SkmScep.cs をコンパイルするためだけに置く。Mono ではエクスポートは作られない。
namespace System.Runtime.InteropServices
{
    /// <summary>
    /// The constructor discards its calling convention, so the attribute only marks methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DllExportAttribute : Attribute
    {
        public DllExportAttribute(CallingConvention callingConvention)
        {
        }
    }
}
